/*
 * Publishes Hangfire storage statistics as Prometheus gauges. The constructor looks up ten named
 * gauges once. Initialize registers a callback that the default Prometheus registry runs before
 * each collection, and that callback reads the current job storage's monitoring API and writes
 * fresh values. JobStorage.Current must be set before the first collection, and each call to
 * Initialize adds another callback.
 */
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges;
using Hangfire;
using Prometheus;
using IGauge = Weltetor.Wildcat.Domain.Abstractions.Metrics.Gauges.IGauge;

namespace Weltetor.Wildcat.BackgroundWorker.Metrics
{
    public class HangfireMetricsManager : IHangfireMetricsManager
    {
        private IGauge _workersGauge;
        private IGauge _recurringGauge;
        private IGauge _enqueuedGauge;
        private IGauge _scheduledGauge;
        private IGauge _processingGauge;
        private IGauge _succeededGauge;
        private IGauge _failedGauge;
        private IGauge _deletedGauge;
        private IGauge _retriesGauge;
        private IGauge _awaitingGauge;

        public HangfireMetricsManager(IMetricsManager metricsManager)
        {
            // The "as" cast leaves a field null when the named metric is not an IGauge.
            _workersGauge = metricsManager.GetMetric("hangfire_current_workers") as IGauge;
            _recurringGauge = metricsManager.GetMetric("hangfire_current_recurring") as IGauge;
            _enqueuedGauge = metricsManager.GetMetric("hangfire_current_enqueued") as IGauge;
            _scheduledGauge = metricsManager.GetMetric("hangfire_current_scheduled") as IGauge;
            _processingGauge = metricsManager.GetMetric("hangfire_current_processing") as IGauge;
            _succeededGauge = metricsManager.GetMetric("hangfire_current_succeeded") as IGauge;
            _failedGauge = metricsManager.GetMetric("hangfire_current_failed") as IGauge;
            _deletedGauge = metricsManager.GetMetric("hangfire_current_deleted") as IGauge;
            _retriesGauge = metricsManager.GetMetric("hangfire_current_retries") as IGauge;
            _awaitingGauge = metricsManager.GetMetric("hangfire_current_awaiting") as IGauge;
        }

        public void Initialize()
        {
            Prometheus.Metrics.DefaultRegistry.AddBeforeCollectCallback(UpdateHangfireMetrics);
        }

        private void UpdateHangfireMetrics()
        {
            var monitoringApi = JobStorage.Current.GetMonitoringApi();

            // Total worker count across all Hangfire servers
            var workerCount = 0;
            foreach (var serverDto in monitoringApi.Servers())
            {
                // Sums workers over every listed server; for example, servers with 10 and 20
                // workers give 30.
                workerCount += serverDto.WorkersCount;
            }

            _workersGauge.Set(workerCount);

            // Enqueued jobs per queue
            foreach (var queueDto in monitoringApi.Queues())
            {
                // Each queue gets its own labelled value. A queue that stops appearing is not
                // reset and keeps its last value.
                var count = monitoringApi.EnqueuedCount(queueDto.Name);

                _enqueuedGauge.Set(count, queueDto.Name);
            }

            // Other stats
            var statistics = monitoringApi.GetStatistics();

            _recurringGauge.Set(statistics.Recurring);
            _scheduledGauge.Set(statistics.Scheduled);
            _processingGauge.Set(statistics.Processing);
            _succeededGauge.Set(statistics.Succeeded);
            _failedGauge.Set(statistics.Failed);
            _deletedGauge.Set(statistics.Deleted);

            // Retries and Awaiting are optional in the statistics. When a value is absent, its
            // gauge is left untouched rather than set to zero.
            if (statistics.Retries.HasValue)
            {
                _retriesGauge.Set(statistics.Retries.Value);
            }

            if (statistics.Awaiting.HasValue)
            {
                _awaitingGauge.Set(statistics.Awaiting.Value);
            }
        }
    }
}
