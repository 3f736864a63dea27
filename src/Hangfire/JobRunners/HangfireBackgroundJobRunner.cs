/*
 * Runs ordinary jobs, those without an IApiBackgroundJobInfo argument, through Hangfire's standard
 * performer. It reuses the correlation id stored on the job context, or else creates one, and
 * keeps the provider and the log context in line with it. Start, end and duration are logged at
 * debug level. A failure is passed to the base class's HandleError and then rethrown unchanged.
 */
using System.Diagnostics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Counters;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;
using ILogger = Serilog.ILogger;
using HangfireContextExtensions = Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions.HangfireContextExtensions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;

public class HangfireBackgroundJobRunner : HangfireJobRunnerBase
{
    private readonly ILogger _logger;
    private readonly IXCorrelationIdProvider _xCorrelationIdProvider;
    private readonly IBackgroundJobPerformer _innerPerformer;
    private readonly IGauge _hangfireJobGauge;
    private readonly ICounter _hangfireJobSuccessCounter;
    private readonly ICounter _hangfireJobFailureCounter;

    public HangfireBackgroundJobRunner(
        [NotNull] IJobFilterProvider filterProvider,
        [NotNull] JobActivator activator,
        IMetricsManager metricsManager,
        ILogger logger,
        IXCorrelationIdProvider xCorrelationIdProvider,
        IOptions<BackgroundJobSettings> options)
        : base(logger, filterProvider, options.Value)
    {
        _logger = logger;
        _xCorrelationIdProvider = xCorrelationIdProvider;
        // The performer is built with the shared filter provider, so queue, retry and lock filters
        // take part in execution.
        _innerPerformer = new BackgroundJobPerformer(filterProvider, activator);
        _hangfireJobGauge = metricsManager?.GetMetric("hangfire_current_background_jobs") as IGauge;
        _hangfireJobSuccessCounter = metricsManager?.GetMetric("hangfire_background_jobs_success_count") as ICounter;
        _hangfireJobFailureCounter = metricsManager?.GetMetric("hangfire_background_jobs_failure_count") as ICounter;
    }

    public override object Perform(PerformContext context)
    {
        // Unlike the API runner, this does not fall back to the provider's current id, so a job
        // without a stored id always gets a new Guid.
        var correlationId = HangfireContextExtensions.GetCorrelationId(context) ?? Guid.NewGuid();
        HangfireContextExtensions.SetCorrelationId(context, correlationId);
        _xCorrelationIdProvider.SetCorrelationId(correlationId);

        using (LogContext.PushProperty("XCorrelationId", _xCorrelationIdProvider.CorrelationId))
        using (LogContext.PushProperty("BackgroundJobId", context.BackgroundJob.Id))
        {
            var watch = Stopwatch.StartNew();
            // The type name stored on the context is preferred, and the job's declared type is
            // used when that is null or empty.
            var hangfireJobName = string.IsNullOrEmpty(HangfireContextExtensions.GetTypeName(context)) ? context.BackgroundJob.Job.Type.Name : HangfireContextExtensions.GetTypeName(context);

            try
            {
                _logger.Debug("{HangfireJob} started at {UtcDateTime}.", hangfireJobName, DateTime.UtcNow);
                var result = _innerPerformer.Perform(context);
                watch.Stop();
                return result;
            }
            catch (Exception ex)
            {
                // After HandleError the original exception is rethrown with its stack trace, so
                // Hangfire still records the failure and its retry filter can act on it.
                HandleError(hangfireJobName, ex);
                throw;
            }
            finally
            {
                // This runs on success and on failure. If the job fails, the watch is never
                // stopped, but ElapsedMilliseconds still gives the time up to this point.
                _logger.Debug("{HangfireJob} ended at {UtcDateTime}. Took {TotalMilliseconds}ms", hangfireJobName, DateTime.UtcNow,
                    watch.ElapsedMilliseconds);
            }
        }
    }

    public override IGauge GetJobGauge()
        => _hangfireJobGauge;

    public override ICounter GetJobSuccessCounter()
        => _hangfireJobSuccessCounter;

    public override ICounter GetJobFailureCounter()
        => _hangfireJobFailureCounter;
}
