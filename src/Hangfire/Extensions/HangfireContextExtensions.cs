/*
 * Stores and reads named Hangfire job parameters so values written when a job is created
 * (correlation id, type name, retry flag, client id, custom job id) or while it runs (run count)
 * can be read back during activation, execution, state election and state application. Each
 * accessor wraps GetJobParameter or SetJobParameter with a fixed key, so writers and readers agree
 * only through these constants. A correlation id falls back to the job's first IBackgroundJobInfo
 * argument when no parameter is stored. IsRetryAttemptsExceeded compares the stored retry count
 * with the Attempts of the AutomaticRetryAttribute filter resolved for the job.
 */
using System;
using System.Linq;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Hangfire;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;

public static class HangfireContextExtensions
{
    private const string XCorrelationIdKey = "XCorrelationId";
    private const string RunCountKey = "RunCount";
    private const string RetryEnabledKey = "RetryEnabled";
    private const string ClientIdKey = "ClientId";
    private const string TypeNameKey = "TypeName";
    private const string RetryCountKey = "RetryCount";
    /// <summary>
    /// Public, unlike the other keys, so code outside this class can refer to the parameter by
    /// name.
    /// </summary>
    public const string CustomJobIdKey = "CustomJobId";

    public static Guid? GetCorrelationId(this PerformContext context)
    {
        // The stored parameter takes precedence; only when it reads as null is the id taken from
        // the job's IBackgroundJobInfo argument, which may itself give null.
        return context.GetJobParameter<Guid?>(XCorrelationIdKey) ?? context.BackgroundJob.GetCorrelationId();
    }

    public static Guid? GetCorrelationId(this JobActivatorContext context)
    {
        return context.GetJobParameter<Guid?>(XCorrelationIdKey) ?? context.BackgroundJob.GetCorrelationId();
    }

    private static Guid? GetCorrelationId(this BackgroundJob backgroundJob)
    {
        // The count check only short-circuits, since FirstOrDefault over an empty list would also
        // give null; the result is null whenever no argument implements IBackgroundJobInfo.
        if (backgroundJob.Job.Args.Count <= 0 ||
            backgroundJob.Job.Args.FirstOrDefault(a => a is IBackgroundJobInfo) is not IBackgroundJobInfo jobInfo)
        {
            return null;
        }

        return jobInfo.CorrelationId;
    }

    /// <summary>
    /// Nullable so that a job whose creation never stored the flag can be told apart from one
    /// stored as false; callers decide how to treat the missing case.
    /// </summary>
    public static bool? GetRetryEnabled(this ElectStateContext context)
    {
        return context.GetJobParameter<bool?>(RetryEnabledKey);
    }

    public static int GetRunCount(this PerformingContext context)
    {
        return context.GetJobParameter<int>(RunCountKey);
    }

    public static int GetRunCount(this ElectStateContext context)
    {
        return context.GetJobParameter<int>(RunCountKey);
    }

    public static int GetRetryCount(this PerformContext context)
    {
        // Nothing in this class writes RetryCountKey; the value read is whatever was stored under
        // that name elsewhere, such as by Hangfire's automatic retry filter.
        return context.GetJobParameter<int>(RetryCountKey);
    }

    public static void SetCorrelationId(this PerformContext context, Guid xCorrelationId)
    {
        context.SetJobParameter(XCorrelationIdKey, xCorrelationId);
    }

    public static void SetCorrelationId(this CreatingContext context, Guid xCorrelationId)
    {
        context.SetJobParameter(XCorrelationIdKey, xCorrelationId);
    }

    public static void SetTypeName(this CreatingContext context, string typeName)
    {
        context.SetJobParameter(TypeNameKey, typeName);
    }

    public static string GetTypeName(this PerformContext context)
    {
        return context.GetJobParameter<string>(TypeNameKey);
    }

    public static string GetTypeName(this ApplyStateContext context)
    {
        return context.GetJobParameter<string>(TypeNameKey);
    }

    public static string GetTypeName(this ElectStateContext context)
    {
        return context.GetJobParameter<string>(TypeNameKey);
    }

    public static void SetRetryEnabled(this CreatingContext context, bool retryEnabled)
    {
        context.SetJobParameter(RetryEnabledKey, retryEnabled);
    }

    public static void SetClientId(this CreatingContext context, Guid clientId)
    {
        context.SetJobParameter(ClientIdKey, clientId);
    }

    public static void SetRunCount(this PerformingContext context, int runCount)
    {
        context.SetJobParameter(RunCountKey, runCount);
    }

    public static void SetCustomJobId(this CreatingContext context, Guid jobId)
    {
        context.SetJobParameter(CustomJobIdKey, jobId);
    }

    /// <summary>
    /// Returns true when no AutomaticRetryAttribute filter applies to the job, so a job without
    /// retry configuration counts as exhausted; otherwise it is exceeded once the retry count
    /// reaches Attempts, e.g. Attempts 3 with RetryCount 2 gives false and RetryCount 3 gives true.
    /// </summary>
    public static bool IsRetryAttemptsExceeded(this ElectStateContext context)
    {
        // Asks every registered filter provider for the job's filters and keeps only the first
        // AutomaticRetryAttribute found.
        var filter = JobFilterProviders.Providers.GetFilters(context.BackgroundJob.Job)
            .FirstOrDefault(static f => f.Instance is AutomaticRetryAttribute);
        if (filter?.Instance is not AutomaticRetryAttribute transitionFailedFilter)
        {
            return true;
        }

        var retryCount = context.GetJobParameter<int>(RetryCountKey);
        if (transitionFailedFilter.Attempts > retryCount)
        {
            return false;
        }

        return true;
    }
}
