/*
 * Declares Hangfire metric names and help texts to the metrics manager. Ten gauges track Hangfire
 * job and worker counts, and of these only the enqueued gauge takes a label, named queue. The API
 * job and background job groups each get one in-progress gauge plus success and failure counters.
 */
using Weltetor.Wildcat.Domain.Abstractions.Metrics;

namespace Weltetor.Wildcat.BackgroundWorker.Extensions
{
    public static class MetricsManagerExtensions
    {
        public static void InitialzieHangfireMetrics(this IMetricsManager metricsManager)
        {
            metricsManager.InitializeGauge("hangfire_current_workers", "Number of hangfire workers per server");
            metricsManager.InitializeGauge("hangfire_current_recurring", "Number of hangfire recurring jobs");
            metricsManager.InitializeGauge("hangfire_current_enqueued", "Number of hangfire jobs enqueued", "queue");
            metricsManager.InitializeGauge("hangfire_current_scheduled", "Number of hangfire jobs scheduled");
            metricsManager.InitializeGauge("hangfire_current_processing", "Number of hangfire jobs processing");
            metricsManager.InitializeGauge("hangfire_current_succeeded", "Number of hangfire jobs succeeded");
            metricsManager.InitializeGauge("hangfire_current_failed", "Number of hangfire jobs failed");
            metricsManager.InitializeGauge("hangfire_current_deleted", "Number of hangfire jobs deleted");
            metricsManager.InitializeGauge("hangfire_current_retries", "Number of hangfire jobs retries");
            metricsManager.InitializeGauge("hangfire_current_awaiting", "Number of hangfire jobs awaiting");

            // The gauge and both counters in this group share the api_job label, so for any one
            // label value the in-progress, success and failure figures can be compared side by
            // side.
            metricsManager.InitializeGauge("hangfire_current_api_jobs", "Number of hangfire api jobs currently in progress", "api_job");
            metricsManager.InitializeCounter("hangfire_api_jobs_success_count", "Number of hangfire api jobs executed", "api_job");
            metricsManager.InitializeCounter("hangfire_api_jobs_failure_count", "Number of hangfire api job failures", "api_job");

            // Same three-metric shape as the API group, labelled background_job instead.
            metricsManager.InitializeGauge("hangfire_current_background_jobs", "Number of hangfire background jobs currently in progress", "background_job");
            metricsManager.InitializeCounter("hangfire_background_jobs_success_count", "Number of hangfire background jobs executed", "background_job");
            metricsManager.InitializeCounter("hangfire_background_jobs_failure_count", "Number of hangfire background job failures", "background_job");
        }
    }
}
