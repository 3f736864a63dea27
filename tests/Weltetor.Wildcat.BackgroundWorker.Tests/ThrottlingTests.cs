/*
 * Runs the worker with throttling on. One test checks that three jobs sharing a semaphore of limit
 * 1 run one after another while an unthrottled job runs right away. The other checks that a job
 * finding no free slot is deleted or retried after a short delay.
 */
using System.Collections.Concurrent;
using Hangfire;
using Hangfire.Common;
using Microsoft.Extensions.DependencyInjection;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

public class ThrottledJobs
{
    /// <summary>
    /// Records each run's name and UTC start and end, so the test can check the runs for overlap
    /// afterwards.
    /// </summary>
    public static readonly ConcurrentQueue<(string Name, DateTime Start, DateTime End)> Runs = new();

    public async Task Work(ChildBackgroundJobInfo info, string name, int milliseconds)
    {
        var start = DateTime.UtcNow;
        await Task.Delay(milliseconds);
        Runs.Enqueue((name, start, DateTime.UtcNow));
    }
}

/// <summary>
/// The background-only worker with throttling, on Redis with one server of several workers.
/// </summary>
[Collection("Redis")]
public class ThrottlingTests
{
    private readonly RedisServer _redis;

    public ThrottlingTests(RedisServer redis)
    {
        _redis = redis;
    }

    private static ChildBackgroundJobInfo Info() => new("default", 0, Guid.NewGuid());

    [Fact]
    public async Task Semaphore_jobs_run_one_at_a_time_and_unthrottled_jobs_run_at_once()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddTransient<ThrottledJobs>(), throttling: true);
        var worker = host.Worker;
        ThrottledJobs.Runs.Clear();
        worker.AddOrUpdateSemaphore("s", 1);

        var ids = Enumerable.Range(0, 3).Select(i => worker.Enqueue<ThrottledJobs>(j =>
            j.Work(Info().ConfigureThrottling("s", TimeSpan.Zero, ThrottlingLimitExceededAction.RequeueToTheBackOfQueue), "s" + i, 500))).ToList();
        var free = worker.Enqueue<ThrottledJobs>(j => j.Work(Info(), "free", 0));

        host.WaitForState(free, "Succeeded");
        Assert.All(ids, id => host.WaitForState(id, "Succeeded"));
        var runs = ThrottledJobs.Runs.Where(r => r.Name.StartsWith('s')).OrderBy(r => r.Start).ToList();
        Assert.Equal(3, runs.Count);
        // Sorted by start, each throttled run must end before the next starts, so no two held the
        // slot together.
        Assert.True(runs[0].End <= runs[1].Start && runs[1].End <= runs[2].Start);
        // The free job ends before the third throttled one starts, so it was not held behind the
        // semaphore.
        Assert.True(ThrottledJobs.Runs.First(r => r.Name == "free").End < runs[2].Start);
    }

    [Fact]
    public async Task Jobs_without_a_slot_are_retried_after_the_minimum_delay_or_deleted()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddTransient<ThrottledJobs>(), throttling: true);
        var worker = host.Worker;
        worker.AddOrUpdateSemaphore("d", 1);

        var holder = worker.Enqueue<ThrottledJobs>(j => j.Work(Info().ConfigureThrottling("d", null, ThrottlingLimitExceededAction.RequeueToTheBackOfQueue), "holder", 2000));
        // Waiting until the holder is Processing ensures the slot is taken before the other two
        // jobs are enqueued.
        host.WaitForState(holder, "Processing");
        var deleted = worker.Enqueue<ThrottledJobs>(j => j.Work(Info().ConfigureThrottling("d", null, ThrottlingLimitExceededAction.Delete), "deleted", 0));
        var retried = worker.Enqueue<ThrottledJobs>(j => j.Work(Info().ConfigureThrottling("d", TimeSpan.Zero), "retried", 0));

        Assert.Equal("Deleted", host.WaitForState(deleted, "Deleted", "Succeeded"));
        host.WaitForState(retried, "Succeeded");
        var scheduled = JobStorage.Current.GetMonitoringApi().JobDetails(retried).History.Last(h => h.StateName == "Scheduled");
        // The Scheduled entry's EnqueueAt minus ScheduledAt gives the retry delay. It is expected
        // between 1 and 2 s although TimeSpan.Zero was requested.
        var delay = JobHelper.DeserializeDateTime(scheduled.Data["EnqueueAt"]) - JobHelper.DeserializeDateTime(scheduled.Data["ScheduledAt"]);
        Assert.InRange(delay, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }
}
