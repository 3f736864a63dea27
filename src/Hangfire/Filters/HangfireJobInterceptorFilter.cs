/*
 * A single Hangfire filter hooks job creation, execution, state election and state application to
 * carry request and job metadata through a job's life. At creation it copies into job parameters a
 * custom job id, the caller's clientid header, a correlation id, a retry permission and a type
 * name, taken partly from the current HTTP context and partly from the IBackgroundJobInfo
 * argument. Before each run it increments a run count; during election it may turn a retry into a
 * failure, replace a failed state from configured overrides, or postpone an early enqueue; when a
 * state is applied it sets the expiration time from BackgroundJobSettings. Services are resolved
 * from the injected provider at each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using Hangfire;
using Hangfire.Client;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;

public class HangfireJobInterceptorFilter : IClientFilter, IServerFilter, IElectStateFilter, IApplyStateFilter
{
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Open generic MediatR handler interfaces; a job whose type is one of them, or implements a
    /// closed form of one, gets RetryEnabled false.
    /// </summary>
    private readonly IList _retryBlockedTypes = new List<Type>
    {
        typeof(IRequestHandler<,>),
        typeof(IRequestHandler<>)
    };

    public HangfireJobInterceptorFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void OnCreating(CreatingContext creatingContext)
    {
        // SetBackgroundJobParameters runs last, so its type name and correlation id overwrite the
        // values SetApiJobParameters wrote under the same keys.
        SetCommonJobParameters(creatingContext);
        SetApiJobParameters(creatingContext);
        SetBackgroundJobParameters(creatingContext);
    }

    public void OnCreated(CreatedContext filterContext)
    {
    }

    public void OnPerforming(PerformingContext filterContext)
    {
        // A job that has never run has no stored count, which reads as 0, so the first run stores
        // 1; BlockRetry then sees a count above 0 on any later move to Processing, whether an
        // automatic retry or a manual requeue.
        var runCount = filterContext.GetRunCount();
        filterContext.SetRunCount(++runCount);
    }

    public void OnPerformed(PerformedContext filterContext)
    {
    }

    public void OnStateElection(ElectStateContext context)
    {
        // Each step reads the CandidateState left by the previous one, so a FailedState set by
        // BlockRetry can still be replaced by an override for BadRequestException.
        BlockRetry(context);
        OverrideFailedTransitionState(context);
        DelayJobStart(context);
    }

    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        SetJobExpiration(context);
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }

    private Guid? GetClientIdHeader()
    {
        var httpContextService = _serviceProvider.GetService<IHttpContextService>();
        // The filter hook is synchronous, so the async lookup is waited on with GetResult.
        var httpContext = httpContextService?.GetHttpContextAsync().GetAwaiter().GetResult();

        // A missing service, context or header gives null, as does a header value that does not
        // parse as a GUID.
        if (httpContext is null || !httpContext.Headers.ContainsKey("clientid"))
        {
            return null;
        }

        if (Guid.TryParse(httpContext.Headers["clientid"], out var id))
        {
            return id;
        }

        return null;
    }

    private void SetCommonJobParameters(CreatingContext creatingContext)
    {
        if (creatingContext.Job.Args.Count <= 0 ||
            creatingContext.Job.Args.FirstOrDefault(static a => a is IBackgroundJobInfo) is not IBackgroundJobInfo jobArg)
        {
            return;
        }

        // Stores the argument's job id under CustomJobIdKey only when it has one.
        if (jobArg.GetJobId() is not null)
        {
            creatingContext.SetCustomJobId(jobArg.GetJobId().Value);
        }
    }

    private void SetApiJobParameters(CreatingContext creatingContext)
    {
        // Without a GUID clientid header nothing below runs, so jobs queued outside an HTTP
        // request get no ClientId, RetryEnabled or request correlation id.
        var clientIdHeader = GetClientIdHeader();
        if (clientIdHeader is null)
        {
            return;
        }

        creatingContext.SetClientId(clientIdHeader.Value);

        // Matches the job type itself against the open definitions, or any generic interface it
        // implements by its definition, e.g. a handler of IRequestHandler<Foo, Bar> matches
        // IRequestHandler<,>.
        var isRetryBlockedType = _retryBlockedTypes.Contains(creatingContext.Job.Type) ||
                                 creatingContext.Job.Type.GetInterfaces().Any(i =>
                                     i.IsGenericType && _retryBlockedTypes.Contains(i.GetGenericTypeDefinition()));
        creatingContext.SetRetryEnabled(!isRetryBlockedType);

        var correlationIdAccessor = _serviceProvider.GetService<CorrelationId.Abstractions.ICorrelationContextAccessor>();
        var xCorrelationIdProvider = _serviceProvider.GetService<IXCorrelationIdProvider>();

        // Precedence: the accessor's correlation id if it parses as a GUID, else the provider's
        // id, else a new GUID.
        var correlationId = Guid.TryParse(correlationIdAccessor.CorrelationContext?.CorrelationId, out var result)
            ? result
            : xCorrelationIdProvider.CorrelationId ?? Guid.NewGuid();

        creatingContext.SetCorrelationId(correlationId);

        creatingContext.SetTypeName(creatingContext.Job.Type.Name);
    }

    private void SetBackgroundJobParameters(CreatingContext creatingContext)
    {
        if (creatingContext.Job.Args.Count <= 0 ||
            creatingContext.Job.Args.FirstOrDefault(static a => a is IBackgroundJobInfo) is not IBackgroundJobInfo jobArg)
        {
            creatingContext.SetTypeName(creatingContext.Job.Type.Name);
            return;
        }

        // The argument's own type name replaces the CLR name, so the override lookups in
        // SetJobExpiration and OverrideFailedTransitionState match against this name.
        creatingContext.SetTypeName(jobArg.GetTypeName());

        if (jobArg.CorrelationId.HasValue)
        {
            creatingContext.SetCorrelationId(jobArg.CorrelationId.Value);
        }

        // Extra parameters are written last and overwrite any key set above that shares their
        // name.
        foreach (var kvp in jobArg.GetExtraParameters())
        {
            creatingContext.SetJobParameter(kvp.Key, kvp.Value);
        }
    }

    private void SetJobExpiration(ApplyStateContext context)
    {
        var options = _serviceProvider.GetService<IOptions<BackgroundJobSettings>>()?.Value;
        if (options is null)
        {
            return;
        }

        var logger = _serviceProvider.GetService<ILogger>();

        var typeName = context.GetTypeName();
        // A TypeName containing * or ? becomes an anchored regex where * matches any run and ? one
        // character, e.g. "Import*" matches "ImportUsers" but not "ReImport"; other names must
        // match exactly, and the first valid override in configuration order wins.
        var matchedOverride = options.Overrides?.FirstOrDefault(i =>
            (i.TypeName.Contains('*') || i.TypeName.Contains('?')
                    ? Regex.IsMatch(typeName, "^" + Regex.Escape(i.TypeName).Replace("\\*", ".*").Replace("\\?", ".") + "$")
                    : i.TypeName == typeName) && i.IsValid());

        // For a failed state this is the CLR short type name; for a deleted state it is the type
        // recorded in ExceptionInfo, which ToHangfireState fills with the short name too.
        var exceptionTypeName = context.NewState switch
        {
            FailedState failedState => failedState.Exception.GetType().Name,
            DeletedState deletedState => deletedState.ExceptionInfo?.Type,
            _ => null
        };
        if (exceptionTypeName is not null)
        {
            var exceptionOverride = matchedOverride?.Exceptions?.GetValueOrDefault(exceptionTypeName);
            // Per-exception DeleteOlderThan wins over the override's own DeleteOlderThan; this
            // branch applies only to states that carry an exception.
            var deleteOlderThan = exceptionOverride?.DeleteOlderThan ?? matchedOverride?.DeleteOlderThan;
            if (deleteOlderThan is not null)
            {
                logger.Debug(
                    "A valid override setting for expiration is found for type {BackgroundJobTypeName}, configured to delete older than: {BackgroundJobDeleteOrderThan}.",
                    typeName, deleteOlderThan);
                context.JobExpirationTimeout = deleteOlderThan.Value;
                return;
            }
        }

        // Reached by any state without an exception-based match, so the override's
        // DeleteSuccessfulOlderThan is applied whatever the new state is.
        if (matchedOverride is { DeleteSuccessfulOlderThan: not null })
        {
            logger.Debug(
                "A valid override setting for expiration is found for type {BackgroundJobTypeName}, configured to delete successful older than: {BackgroundJobDeleteOrderThan}.",
                typeName, matchedOverride.DeleteSuccessfulOlderThan);
            context.JobExpirationTimeout = matchedOverride.DeleteSuccessfulOlderThan.Value;
            return;
        }

        // Global fallback: Succeeded uses DeleteSuccessfulOlderThan and Failed uses
        // DeleteOlderThan; other states, or unset values, keep the timeout already on the context.
        context.JobExpirationTimeout = context.NewState switch
        {
            SucceededState when options.DeleteSuccessfulOlderThan is not null => options.DeleteSuccessfulOlderThan.Value,
            FailedState when options.DeleteOlderThan is not null => options.DeleteOlderThan.Value,
            _ => context.JobExpirationTimeout
        };
    }

    /// <summary>
    /// Only a move to Processing after at least one earlier run, with RetryEnabled stored as false,
    /// is replaced by a FailedState on the same server; a missing flag counts as enabled.
    /// </summary>
    private void BlockRetry(ElectStateContext context)
    {
        if (context.CandidateState is not ProcessingState processingState)
        {
            return;
        }

        if (context.GetRunCount() > 0)
        {
            if (!context.GetRetryEnabled().GetValueOrDefault(true))
            {
                context.CandidateState =
                    new FailedState(new BadRequestException("Manual retry is not enabled for this job"), processingState.ServerId);
            }
        }
    }

    private void OverrideFailedTransitionState(ElectStateContext context)
    {
        var options = _serviceProvider.GetService<IOptions<BackgroundJobSettings>>()?.Value;

        // Acts only on a failed candidate whose retries count as exhausted, which includes jobs
        // without an AutomaticRetryAttribute.
        if (context.CandidateState is not FailedState failedState || options is null || !context.IsRetryAttemptsExceeded())
        {
            return;
        }

        var logger = _serviceProvider.GetService<ILogger>();

        var typeName = context.GetTypeName();
        // Exact name match here, unlike the wildcard matching in SetJobExpiration.
        var matchedOverride = options.Overrides?.FirstOrDefault(i => i.TypeName == typeName && i.IsValid());
        if (matchedOverride is null)
        {
            return;
        }

        // Keyed by the exception's short type name, e.g. "TimeoutException"; no entry or no
        // TransitionState leaves the failure unchanged.
        if (matchedOverride.Exceptions.TryGetValue(failedState.Exception.GetType().Name, out var exceptionConfig))
        {
            if (exceptionConfig.TransitionState is not null)
            {
                logger.Debug(
                    "A valid override setting for transition is found for type {FailboxTypeName}, configured to transition to: {FailboxDeleteOrderThan}.",
                    typeName, exceptionConfig.TransitionState.Value.ToString());
                // Only Failed and Expired are mapped; any other TransitionState makes
                // ToHangfireState throw during election.
                context.CandidateState = exceptionConfig.TransitionState.Value.ToHangfireState(failedState.Exception);
            }
        }
    }

    private void DelayJobStart(ElectStateContext context)
    {
        if (context.CandidateState is not EnqueuedState)
        {
            return;
        }

        var arg = context.BackgroundJob.Job.Args.FirstOrDefault(a => a is IBackgroundJobInfo) as IBackgroundJobInfo;
        if (arg is null)
        {
            return;
        }

        // If creation time plus the delay is still ahead, the enqueue becomes a schedule for the
        // full delay from now: created at 10:00 UTC with a 5-minute delay and enqueued at 10:02,
        // it is scheduled for 10:07, and that next enqueue passes because 10:05 is past.
        if (arg.GetStartDelay() > TimeSpan.Zero)
        {
            if (context.BackgroundJob.CreatedAt.ToUniversalTime() + arg.GetStartDelay() > DateTime.UtcNow)
            {
                context.CandidateState = new ScheduledState(arg.GetStartDelay());
            }
        }
    }
}
