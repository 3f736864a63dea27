/*
 * Runs jobs that carry an IApiBackgroundJobInfo argument through Hangfire's standard performer.
 * Around each run it fixes a correlation id and pushes it, with the job id, into the Serilog log
 * context. When the job has a ClientId parameter, it writes Running, Updated or Failed status
 * events through a unit of work in a fresh DI scope. Failures whose relevant exception is a
 * CustomException become typed response objects that are returned as the job result. Every other
 * exception is logged and rethrown. The metric objects are only handed out, for HangfireJobRunners
 * to count with.
 */
using System.Diagnostics;
using Weltetor.Wildcat.BackgroundWorker.Events;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts;
using Weltetor.Wildcat.Middlewares.Helpers;
using CorrelationId.Abstractions;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;
using ILogger = Serilog.ILogger;
using HangfireContextExtensions = Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions.HangfireContextExtensions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

/// <summary>
/// The five response types must derive from TBaseResponse, so HandlerError can return any of them
/// as one type. Each is built by deserialising the JSON from ExceptionHandlerHelper.GetResult.
/// </summary>
public class HangfireApiBackgroundJobRunner<
        TBaseResponse,
        TBadRequestResponse,
        TRequestErrorResponse,
        TLockedResponse,
        TNotFoundResponse,
        TGenericNotFoundResponse>
    : HangfireJobRunnerBase
    where TBaseResponse : class
    where TBadRequestResponse : TBaseResponse
    where TRequestErrorResponse : TBaseResponse
    where TLockedResponse : TBaseResponse
    where TNotFoundResponse : TBaseResponse
    where TGenericNotFoundResponse : TBaseResponse
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IXCorrelationIdProvider _xCorrelationIdProvider;
    private readonly IBackgroundJobPerformer _innerPerformer;
    private readonly IGauge _jobGauge;
    private readonly ICounter _jobSuccessCounter;
    private readonly ICounter _jobFailureCounter;

    public HangfireApiBackgroundJobRunner(
        [NotNull] IJobFilterProvider filterProvider,
        [NotNull] JobActivator activator,
        IMetricsManager metricsManager,
        ILogger logger,
        IServiceProvider serviceProvider,
        IXCorrelationIdProvider xCorrelationIdProvider,
        IOptions<BackgroundJobSettings> options)
        : base(logger, filterProvider, options.Value)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _xCorrelationIdProvider = xCorrelationIdProvider;
        // The inner performer gets the same filter provider as the base class, so
        // HangfireJobFilterProvider's filters apply during execution.
        _innerPerformer = new BackgroundJobPerformer(filterProvider, activator);
        // A null metrics manager, or a metric registered under another type, leaves the field
        // null. HangfireJobRunners checks each metric for null before using it.
        _jobGauge = metricsManager?.GetMetric("hangfire_current_api_jobs") as IGauge;
        _jobSuccessCounter = metricsManager?.GetMetric("hangfire_api_jobs_success_count") as ICounter;
        _jobFailureCounter = metricsManager?.GetMetric("hangfire_api_jobs_failure_count") as ICounter;
    }


    public override object Perform(PerformContext context)
    {
        // The correlation id is chosen in this order: the one stored on the job context, then the
        // provider's current id, then a new Guid. It is written back to both so that the log
        // properties and status events below share it.
        var correlationId = HangfireContextExtensions.GetCorrelationId(context) ?? _xCorrelationIdProvider.CorrelationId ?? Guid.NewGuid();
        _xCorrelationIdProvider.SetCorrelationId(correlationId);
        HangfireContextExtensions.SetCorrelationId(context, correlationId);
        using (LogContext.PushProperty("XCorrelationId", _xCorrelationIdProvider.CorrelationId))
        using (LogContext.PushProperty("BackgroundJobId", context.BackgroundJob.Id))
        {
            // clientId is declared outside the try so the catch blocks can report Failed. If
            // reading the parameter throws, it stays null and no status is written.
            Guid? clientId = null;
            try
            {
                _logger.Debug("{HangfireJob} started.", context.BackgroundJob.Job.Type.Name);
                var watch = Stopwatch.StartNew();

                clientId = context.GetJobParameter<Guid?>("ClientId");
                UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Running);

                // Status is written before and after the inner run. A job that throws between the
                // two writes leaves Running in place until a catch block writes Failed.
                var result = _innerPerformer.Perform(context);

                watch.Stop();
                UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Updated);
                _logger.Debug(
                    "{HangfireJob} succeeded in {TotalMilliseconds}ms with result {Result}", context.BackgroundJob.Job.Type.Name,
                    watch.ElapsedMilliseconds, Newtonsoft.Json.JsonConvert.SerializeObject(result));
                return result;
            }
            catch (Exception ex) when (ex.GetBaseException().GetRelevantException().GetType().IsAssignableTo(typeof(CustomException)))
            {
                UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Failed);
                var relevantException = ex.GetBaseException().GetRelevantException();
                var result = ExceptionHandlerHelper.GetResult(relevantException);
                // Returning a value instead of throwing means the run ends normally, so the retry
                // filter, which acts on failures, does not retry it.
                return HandlerError(relevantException, result, context);
            }
            catch (Exception ex)
            {
                UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Failed);
                _logger.Error(ex, "{HangfireJob} {HangfireJobId} failed", context.BackgroundJob.Job.Type.Name, context.BackgroundJob.Id);
                throw;
            }
        }
    }

    public override IGauge GetJobGauge()
        => _jobGauge;

    public override ICounter GetJobSuccessCounter()
        => _jobSuccessCounter;

    public override ICounter GetJobFailureCounter()
        => _jobFailureCounter;

    /// <summary>
    /// The branches are tried in order, and the first type that matches decides the response type.
    /// Any other CustomException ends in ArgumentOutOfRangeException, with the type name as the
    /// parameter name and the original as the inner exception. Because it is thrown from inside a
    /// catch clause, the general catch in Perform does not log it.
    /// </summary>
    private TBaseResponse HandlerError(Exception ex, string result, PerformContext context)
    {
        if (ex is BadRequestException badRequestException)
        {
            _logger.Warning(
                ex, "{HangfireJob} got bad request exception: {@BadRequestException}", context.BackgroundJob.Job.Type.Name,
                new { badRequestException.ErrorCode, badRequestException.AdditionalData });
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TBadRequestResponse>(result);
        }
        if (ex is RequestException requestException)
        {
            _logger.Warning(
                ex, "{HangfireJob} got request ({ResponseCode}) exception: {@RequestException}",
                context.BackgroundJob.Job.Type.Name, requestException.ResponseCode, requestException.Data);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TRequestErrorResponse>(result);
        }
        if (ex is LockedException lockedException)
        {
            _logger.Warning(
                ex, "{HangfireJob} got locked exception: {@LockedException}", context.BackgroundJob.Job.Type.Name,
                new { lockedException.ObjectId, lockedException.ObjectType, lockedException.Timeout });
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TLockedResponse>(result);
        }
        if (ex is NotFoundException notFoundException)
        {
            _logger.Warning(
                ex, "{HangfireJob} got not found exception: {@NotFoundException}", context.BackgroundJob.Job.Type.Name,
                new { notFoundException.ErrorCode, notFoundException.Message });
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TNotFoundResponse>(result);
        }
        // This matches only a closed NotFoundException<T> itself. A class derived from it is not
        // generic in this sense and falls through to the throw.
        if (ex.GetType().IsGenericType && ex.GetType().GetGenericTypeDefinition() == typeof(NotFoundException<>))
        {
            _logger.Warning(
                ex, "{HangfireJob} got not found exception: {@NotFoundException}", context.BackgroundJob.Job.Type.Name,
                new { ex.Message });
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TGenericNotFoundResponse>(result);
        }

        throw new ArgumentOutOfRangeException(ex.GetType().FullName, ex);
    }

    private void UpdateWorkerStatus(Guid? clientId, PerformContext context, BackgroundWorkerStatus status)
    {
        // Without a client id there is nothing to report, so no scope is created.
        if (clientId.HasValue)
        {
            try
            {
                // A new scope on each call gives every status write its own unit of work, separate
                // from any scope the job itself uses.
                using var scope = _serviceProvider.CreateScope();
                var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
                var correlationContextFactory = scope.ServiceProvider.GetService<ICorrelationContextFactory>();
                // The correlation and client contexts are set up in the scope before the event is
                // added, for services resolved from this scope to use.
                correlationContextFactory.Create(_xCorrelationIdProvider.CorrelationId?.ToString(), "X-Correlation-ID");
                var clientContext = context.BackgroundJob.Job.Args.FirstOrDefault(a => a is IClientContext) as IClientContext;
                if (clientContext != null)
                {
                    var clientContextFactory = scope.ServiceProvider.GetService<IClientContextFactory>();
                    clientContextFactory.Create(clientContext);
                }

                unitOfWork.AddDirectEvent(new BackgroundWorkerStatusDirectEvent(context.BackgroundJob.Id, status, clientId.Value, _xCorrelationIdProvider.CorrelationId.Value));
                // Blocks until the save completes, because Perform is synchronous.
                unitOfWork.SaveChangesAsync().GetAwaiter().GetResult();
            }
            catch (ObjectDisposedException)
            {
                _logger.Warning("The AutofacServiceProvider is disposed.");
            }
        }
    }
}
