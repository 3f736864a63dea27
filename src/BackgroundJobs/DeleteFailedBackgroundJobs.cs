/*
 * Recurring job that asks the injected background worker to delete failed jobs older than a
 * configured number of days. The constructor reads the options and throws when no cron expression
 * is set. ExecuteAsync turns the integer retention setting into a TimeSpan and passes the
 * cancellation token straight through.
 */
using Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Hangfire;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;

namespace Weltetor.Wildcat.BackgroundWorker.BackgroundJobs;

public class DeleteFailedBackgroundJobs : IBackgroundJob
{
    private readonly IBackgroundWorker _backgroundWorker;
    private readonly DeleteFailedBackgroundJobOptions _options;

    public DeleteFailedBackgroundJobs(
        IBackgroundWorker backgroundWorker,
        IOptions<DeleteFailedBackgroundJobOptions> options)
    {
        _backgroundWorker = backgroundWorker;
        _options = options?.Value;

        if (_options?.CronExpression is null)
            throw new ArgumentNullException(nameof(DeleteFailedBackgroundJobOptions));
    }

    public Guid JobId => Guid.Parse("2a6e95a5-21dd-42c1-9754-3b09ea6bcf6e");

    [DisplayName("DeleteFailedBackgroundJobs")]
    [BackgroundWorkerOptions(
        queue: "recurring-jobs",
        retryAttempts: 2,
        isLongRunning: true)]
    public async Task ExecuteAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // RetentionPeriod counts whole days, so a setting of 30 becomes TimeSpan.FromDays(30), and
        // 0 passes TimeSpan.Zero.
        await _backgroundWorker.DeleteFailedJobs(
            retentionPeriod: TimeSpan.FromDays(_options.RetentionPeriod),
            cancellationToken);
    }
}
