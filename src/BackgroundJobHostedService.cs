/*
 * At host startup, registers one recurring Hangfire job for each configured JobSchedule, then
 * passes the collected job ids to the worker's removal step for recurring jobs, and finally starts
 * the Hangfire metrics. Job instances are resolved from a DI scope that is opened for this
 * registration pass and disposed when the pass ends. Any exception is logged and rethrown, which
 * makes StartAsync fail. Stopping only writes a log line.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.BackgroundWorker.Metrics;

namespace Weltetor.Wildcat.BackgroundWorker
{
    public class BackgroundJobHostedService : IHostedService
    {
        private readonly IEnumerable<JobSchedule> _jobSchedules;
        private readonly IBackgroundWorker _backgroundWorker;
        private readonly IServiceProvider _serviceProvider;
        private readonly IHangfireMetricsManager _hangfireMetricsManager;
        private readonly ILogger _logger;

        public BackgroundJobHostedService(
            IEnumerable<JobSchedule> jobSchedules,
            IBackgroundWorker backgroundWorker,
            IServiceProvider serviceProvider,
            IHangfireMetricsManager hangfireMetricsManager,
            ILogger logger)
        {
            _jobSchedules = jobSchedules;
            _backgroundWorker = backgroundWorker;
            _serviceProvider = serviceProvider;
            _hangfireMetricsManager = hangfireMetricsManager;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.Information("Starting BackgroundJobHostedService");

            try
            {
                var existingJobIds = new List<Guid>();

                using (var scope = _serviceProvider.CreateScope())
                {
                    foreach (var schedule in _jobSchedules)
                    {
                        // GetRequiredService throws when the type is not registered, and that
                        // fails startup. A registered type that is not an IBackgroundJob is only
                        // logged and skipped, and its id never reaches the list passed to
                        // DeleteRemovedJobs.
                        if (scope.ServiceProvider.GetRequiredService(schedule.JobType) is not IBackgroundJob job)
                        {
                            _logger.Warning("Invalid job type {JobType}", schedule.JobType.Name);
                            continue;
                        }

                        // The recurring job is keyed by the string form of the job's JobId. The
                        // lambda captures the resolved job instance and StartAsync's cancellation
                        // token.
                        _backgroundWorker.AddRecurringJob(job.JobId.ToString(), () => job.ExecuteAsync(job.JobId, cancellationToken), schedule.CronExpression, schedule.TimeZoneId);

                        existingJobIds.Add(job.JobId);
                    }

                    // Runs only after every schedule has been processed, so the list holds all ids
                    // registered in this pass. Metrics are initialized only if both registration
                    // and this step succeed.
                    await DeleteRemovedJobs(existingJobIds, cancellationToken);
                    _hangfireMetricsManager.Initialize();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error on StartAsync");
                throw;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.Information("Stopping BackgroundJobHostedService");
            return Task.CompletedTask;
        }

        private async Task DeleteRemovedJobs(List<Guid> existingJobIds, CancellationToken cancellationToken)
        {
            try
            {
                await _backgroundWorker.DeleteRemovedRecurringJobs(existingJobIds, cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error on DeleteRemovedJobs");
                throw;
            }
        }
    }
}
