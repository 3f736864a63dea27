/*
 * Runs a Hangfire job through Hangfire's stock BackgroundJobPerformer and wraps it with
 * correlation id handling, metrics and worker status tracking. Perform picks a correlation id and
 * pushes it into the log context. It records InWork before the inner perform and Success after it,
 * and Error on failure. When the relevant exception is a CustomException, HandlerError turns it
 * into a typed response object that Perform returns as the job result. Any other exception is
 * logged and rethrown. Status changes are saved through a fresh DI scope, and only when the job
 * has a ClientId parameter.
 */
using System;
using System.Diagnostics;
using Weltetor.Wildcat.BackgroundWorker.Events;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Middlewares.Helpers;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

/// <summary>
/// HandlerError deserializes into the four error response types; each derives from TBaseResponse,
/// so any of them can be returned as the job result.
/// </summary>
public class HangfireApiBackgroundJobRunner<
    TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse> 
    : HangfireJobRunnerBase 
    where TBaseResponse : class 
    where TBadRequestResponse : TBaseResponse 
    where TRequestErrorResponse : TBaseResponse 
    where TLockedResponse : TBaseResponse
    where TNotFoundResponse : TBaseResponse
{
    private readonly ILogger _logger;

    private readonly IServiceProvider _serviceProvider;
    private readonly IXCorrelationIdProvider _xCorrelationIdProvider;

    // Hangfire по умолчанию использует BackgroundJobPerformer для создания экземпляра класса джобы, 
    // вынесения параметров из JobStorage, запуска метода,
    // и тд. Нам нужно только обрамить обычный результат метода специальным типом и т.д.
    // Поэтому, перед рефакторингом, всегда используем его 
    private readonly IBackgroundJobPerformer _innerPerformer;

    // метрики
    private readonly IGauge _hangfireJobGauge;
    private readonly ICounter _hangfireJobCounter;
    private readonly IGauge _hangfireWorkerGauge;
    
    public HangfireApiBackgroundJobRunner(
        [NotNull]IJobFilterProvider filterProvider, 
        [NotNull]JobActivator activator,
        IMetricsManager metricsManager,
        ILogger logger,
        IServiceProvider serviceProvider,
        IXCorrelationIdProvider xCorrelationIdProvider)
        : base(logger, filterProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _xCorrelationIdProvider = xCorrelationIdProvider;
        // The inner performer gets the same filter provider and activator, so job activation,
        // argument loading and filters stay Hangfire's own.
        _innerPerformer = new BackgroundJobPerformer(filterProvider, activator);
        
        // метрики
        _hangfireJobGauge = metricsManager?.GetMetric("hangfire_current_api_jobs") as IGauge;
        // Each metric is null if metricsManager is null or the metric has another type, so every
        // use below goes through the null-conditional operator.
        _hangfireJobCounter = metricsManager?.GetMetric("hangfire_api_jobs_count") as ICounter;
        _hangfireWorkerGauge = metricsManager?.GetMetric("hangfire_current_api_workers") as IGauge;
        // Raised once per constructed runner, for example by 40 on a machine with 8 logical
        // processors.
        _hangfireWorkerGauge?.Increase(Environment.ProcessorCount * 5);
    }

    public override object Perform(PerformContext context)
    {
        // Precedence: the id stored on the job, then the provider's current id, else a new Guid;
        // it is written to both places so logs and the status events below share it.
        var correlationId = context.GetCorrelationId() ?? _xCorrelationIdProvider.CorrelationId ?? Guid.NewGuid();
        _xCorrelationIdProvider.SetCorrelationId(correlationId);
        context.SetCorrelationId(correlationId);

        // Disposing at the end of Perform removes the property, so it does not leak into the next
        // job on this worker thread.
        using var _ = LogContext.PushProperty("XCorrelationId", _xCorrelationIdProvider.CorrelationId);

        // Declared outside the try so both catch blocks can report Error for the same client; it
        // stays null if the failure happens before the parameter is read.
        Guid? clientId = null;
        
        try
        {
            // метрики
            _hangfireJobGauge?.Increase(1, context.BackgroundJob.Job.Type.Name);
            // The gauge is keyed by job type and lowered in finally, so it counts running jobs,
            // while the counter only grows.
            _hangfireJobCounter?.Increase(1, context.BackgroundJob.Job.Type.Name);
            
            _logger.Debug("{HangfireJob} started.", context.BackgroundJob.Job.Type.Name);
            var stopwatch = Stopwatch.StartNew();
            // A missing ClientId turns every UpdateWorkerStatus call below into a no-op.
            clientId = context.GetJobParameter<Guid?>("ClientId");
            UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.InWork);
            var result = _innerPerformer.Perform(context);
            stopwatch.Stop();
            // If saving Success throws, control falls into the catch blocks and Error is saved
            // instead.
            UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Success);
            _logger.Debug("{HangfireJob} succeeded in {TotalMilliseconds}ms with result {Result}",
                context.BackgroundJob.Job.Type.Name, stopwatch.ElapsedMilliseconds, JsonConvert.SerializeObject(result));
            
            return result;
        }
        // Помечаем как Error
        // Исключение однозначно помечается как не поддерживающее ретрай
        // https://docs.hangfire.io/en/latest/background-processing/dealing-with-exceptions.html#any-other-reasons-to-fail-a-background-job
        // Другие исключения не используем для пометки job как Error и записи в историю исключений
        // чтобы шелл (сгенерированный через Hangfire.Job), ловя именно исключения,
        // сумел отдать ответ отличный от Ok
        catch (Exception ex) when (ex.GetBaseException()
            .GetRelevantException()
            .GetType()
            .IsAssignableTo(typeof(CustomException)))
        {
            // The filter looks at the innermost exception, so a CustomException wrapped by the
            // inner performer still matches; GetResult yields the JSON string that HandlerError
            // deserializes.
            UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Error);
            var exception = ex.GetBaseException().GetRelevantException();
            var result = ExceptionHandlerHelper.GetResult(exception);
            
            // Returning instead of throwing means Hangfire sees the job complete with this
            // response as its result, while the worker status stays Error.
            return HandlerError(exception, result, context);
        }
        catch (Exception ex)
        {
            UpdateWorkerStatus(clientId, context, BackgroundWorkerStatus.Error);
            _logger.Error(ex, "{HangfireJob} {HangfireJobId} failed",
                context.BackgroundJob.Job.Type.Name, context.BackgroundJob.Id);
            // Rethrowing leaves the failure to Hangfire's normal failed-state and retry handling.
            throw;
        }
        finally
        {
            // Runs on every path, including the rethrow and the error-response return.
            _hangfireJobGauge?.Decrease(1, context.BackgroundJob.Job.Type.Name);
        }
    }

    /// <summary>
    /// Picks the response type from the exception's runtime type, logs a warning with that
    /// exception's own details, and deserializes the same result string into that type.
    /// </summary>
    private TBaseResponse HandlerError(Exception ex, string result, PerformContext context)
    {
        switch (ex)
        {
            case BadRequestException badRequestException:
                _logger.Warning(ex,
                    "{HangfireJob} got bad request exception: {@BadRequestException}",
                    context.BackgroundJob.Job.Type.Name, new { badRequestException.ErrorCode, badRequestException.AdditionalData });
                
                return JsonConvert.DeserializeObject<TBadRequestResponse>(result);
            
            case RequestException requestException:
                _logger.Warning(ex, 
                    "{HangfireJob} got request ({ResponseCode}) exception: {@RequestException}",
                    context.BackgroundJob.Job.Type.Name, requestException.ResponseCode, requestException.Data);
                
                return JsonConvert.DeserializeObject<TRequestErrorResponse>(result);
            
            case LockedException lockedException:
                _logger.Warning(ex,
                    "{HangfireJob} got locked excetpion: {@LockedException}",
                    context.BackgroundJob.Job.Type.Name, new
                {
                    lockedException.ObjectId, lockedException.ObjectType, lockedException.Timeout
                });
                
                return JsonConvert.DeserializeObject<TLockedResponse>(result);

            case NotFoundException notFoundException:
                _logger.Warning(ex,
                    "{HangfireJob} got not found exception: {@NotFoundException}",
                    context.BackgroundJob.Job.Type.Name, new
                    {
                        notFoundException.ErrorCode, notFoundException.Message
                    });

                return JsonConvert.DeserializeObject<TNotFoundResponse>(result);
            
            default:
                // Reached for a CustomException that none of the four cases matches; since it is
                // thrown inside Perform's catch block, it escapes Perform uncaught, after the
                // finally block runs.
                throw new ArgumentOutOfRangeException(ex.GetType().FullName, ex);
        }
    }

    /// <summary>
    /// Change the background worker status for the specified request ID
    /// </summary>
    /// <param name="clientId">Background worker job request ID</param>
    /// <param name="context"></param>
    /// <param name="status">New status</param>
    /// <remarks>If the <paramref name="clientId"/> is empty, nothing will happen</remarks>
    private void UpdateWorkerStatus(Guid? clientId, PerformContext context, BackgroundWorkerStatus status)
    {
        if (clientId == null)
        {
            return;
        }
        
        // A new scope for each call, disposed when the method returns, so the unit of work and
        // correlation provider are separate from the caller's instances.
        using var scope = _serviceProvider.CreateScope();
        // скоуп создает новый контекст EF Core, это дополнительные расходы,
        // но без настроек мы не можем ничего изменить в DbContext из текущего скоупа
        // Можно это сделать через контекст хангфайра (из Job аттрибут),
        // но в рамках этой задачи он не подходит, купируем создание скоупа пока только логикой. 
        var unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
        var correlationIdProvider = scope.ServiceProvider.GetService<IXCorrelationIdProvider>();
        // Perform sets the outer id before any call here, so Value is present.
        correlationIdProvider.SetCorrelationId(_xCorrelationIdProvider.CorrelationId.Value);
        
        unitOfWork.AddDirectEvent(new BackgroundWorkerStatusDirectEvent(context.BackgroundJob.Id, status, clientId.Value));
        // Blocks the worker thread until the status event is saved, because Perform is
        // synchronous.
        unitOfWork.SaveChangesAsync().GetAwaiter().GetResult();
    }
}
