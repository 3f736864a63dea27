/*
 * Integration tests of the background worker on Redis: each test starts a WorkerHost with
 * WorkerJobs registered as scoped, then drives IBackgroundWorker or IBackgroundWorkerQueue and
 * polls job state and parameters through Hangfire storage. Tests in the "Redis" xUnit collection
 * share the RedisServer fixture and do not run in parallel with one another. Each test disposes
 * its host with await using, which clears Hangfire's global filters before the next test starts a
 * host.
 */
using System.Collections.Concurrent;
using Hangfire;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Xunit;
using JobContinuationOptions = Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.JobContinuationOptions;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

public class WorkerJobs
{
    /// <summary>
    /// The queue is static, so runs from every host and test accumulate here; no test here reads
    /// it.
    /// </summary>
    public static readonly ConcurrentQueue<string> Done = new();

    /// <summary>
    /// Instance methods need WorkerJobs resolved from the container, which the scoped registration
    /// in Start provides; the static methods run without resolution.
    /// </summary>
    public void Run(string name) => Done.Enqueue(name);

    public Task RunAsync(string name)
    {
        Done.Enqueue(name);
        return Task.CompletedTask;
    }

    public static void Record(string name) => Done.Enqueue(name);

    public static Task RecordAsync(string name)
    {
        Done.Enqueue(name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The returned Reply becomes the job result that GetWorkerResult reads back.
    /// </summary>
    public static Reply Answer(string message) => new() { Message = message };

    /// <summary>
    /// With no retries, a throwing job goes straight to Failed instead of being rescheduled, which
    /// the waits for "Failed" depend on.
    /// </summary>
    [BackgroundWorkerOptions(retryAttempts: 0)]
    public static void Throw(string message) => throw new InvalidOperationException(message);

    public static void Wait(int milliseconds) => Thread.Sleep(milliseconds);

    /// <summary>
    /// The custom id inside the SimpleBackgroundJobInfo argument is what
    /// GetScheduledJobIdFromCustomJobId searches for.
    /// </summary>
    public static Task Later(SimpleBackgroundJobInfo info) => Task.CompletedTask;
}

/// <summary>
/// IBackgroundWorker and IBackgroundWorkerQueue on Redis with a server running.
/// </summary>
[Collection("Redis")]
public class WorkerTests
{
    /// <summary>
    /// The test expects a recurring job with this id to exist once the host starts, and to be kept
    /// by DeleteRemovedRecurringJobs.
    /// </summary>
    private static readonly Guid DeleteFailedJobId = Guid.Parse("2a6e95a5-21dd-42c1-9754-3b09ea6bcf6e");

    private readonly RedisServer _redis;

    public WorkerTests(RedisServer redis)
    {
        _redis = redis;
    }

    private Task<WorkerHost> Start() => WorkerHost.StartAsync(_redis, s => s.AddScoped<WorkerJobs>());

    [Fact]
    public async Task Enqueued_and_scheduled_jobs_run_through_the_runners()
    {
        await using var host = await Start();
        var worker = host.Worker;

        var ids = new[]
        {
            worker.Enqueue(() => WorkerJobs.Record("action")),
            worker.Enqueue(() => WorkerJobs.RecordAsync("task")),
            worker.Enqueue<WorkerJobs>(j => j.Run("resolved action")),
            worker.Enqueue<WorkerJobs>(j => j.RunAsync("resolved task"))
        };
        // The "nowhere" queue is not served, so this job stays enqueued; the last assertion finds
        // it there.
        var nowhere = worker.Schedule("nowhere", () => WorkerJobs.RecordAsync("nowhere"), TimeSpan.FromSeconds(1));
        var scheduled = worker.Schedule("other", () => WorkerJobs.RecordAsync("scheduled"), TimeSpan.FromSeconds(1));
        // The value is JSON, so the stored parameter keeps its quotes.
        worker.SetJobParameter(scheduled, "Custom", "\"value\"");

        Assert.All(ids, id => host.WaitForState(id, "Succeeded"));
        // Each of the four jobs stores the same JSON-quoted TypeName, and Distinct collapses them
        // to one entry.
        Assert.Equal(["\"WorkerJobs\""], ids.Select(id => host.GetJobParameter(id, "TypeName")).Distinct());
        // The correlation id is stored as a JSON string, so its quotes are trimmed before the GUID
        // is parsed.
        Assert.All(ids, id => Assert.True(Guid.TryParse(host.GetJobParameter(id, "XCorrelationId")!.Trim('"'), out _)));
        Assert.Equal(4, host.Log.Events.Count(e => e.MessageTemplate.Text.StartsWith("{HangfireJob} started at")));
        Assert.Equal("\"value\"", host.GetJobParameter(scheduled, "Custom"));
        host.WaitForState(scheduled, "Succeeded");
        Assert.Equal(["WorkerJobs"], JobStorage.Current.GetMonitoringApi().EnqueuedJobs("nowhere", 0, 10).Select(j => j.Value.Job.Type.Name));
    }

    [Theory]
    [InlineData(JobContinuationOptions.OnlyOnSucceededState, "Deleted")]
    [InlineData(JobContinuationOptions.OnAnyFinishedState, "Succeeded")]
    public async Task Continuations_wait_for_the_parent_by_the_option(JobContinuationOptions options, string expected)
    {
        await using var host = await Start();
        var worker = host.Worker;
        var parent = worker.Enqueue(() => WorkerJobs.Wait(500));

        var continuation = worker.ContinueJobWith(parent, () => WorkerJobs.Record("continuation"), options);
        // The parent sleeps 500 ms, so the continuation should still be Awaiting; accepting the
        // later states makes an early run fail at this assertion instead of timing out.
        Assert.Equal("Awaiting", host.WaitForState(continuation, "Awaiting", "Enqueued", "Succeeded"));
        // Deleting the parent gives it a finished but unsuccessful state: OnlyOnSucceededState
        // then deletes the continuation, and OnAnyFinishedState lets it run.
        await worker.DeleteJob(parent, CancellationToken.None);

        Assert.Equal(expected, host.WaitForState(continuation, "Succeeded", "Deleted"));
    }

    [Fact]
    public async Task Status_result_and_error_of_jobs()
    {
        await using var host = await Start();
        var worker = host.Worker;
        // The 3000 ms sleep keeps this job Processing while the statuses are read.
        var running = worker.Enqueue(() => WorkerJobs.Wait(3000));
        var succeeded = worker.Enqueue(() => WorkerJobs.Answer("done"));
        var failed = worker.Enqueue(() => WorkerJobs.Throw("broken"));
        host.WaitForState(running, "Processing");
        host.WaitForState(succeeded, "Succeeded");
        host.WaitForState(failed, "Failed");

        Assert.Equal(BackgroundWorkerStatus.InProgress, await worker.GetWorkerStatus(running, default));
        Assert.Equal(BackgroundWorkerStatus.Successful, await worker.GetWorkerStatus(succeeded, default));
        Assert.Equal(BackgroundWorkerStatus.Error, await worker.GetWorkerStatus(failed, default));
        // An unknown job id reports Deleted.
        Assert.Equal(BackgroundWorkerStatus.Deleted, await worker.GetWorkerStatus("missing", default));
        Assert.Equal("done", (await worker.GetWorkerResult<Reply>(succeeded, default))!.Message);
        // The untyped result is a string that contains the reply's message.
        Assert.Contains("done", await worker.GetWorkerResult(succeeded, default));
        Assert.Equal("broken", await worker.GetErrorMessage(failed, default));
        // States not yet finished, and deleted jobs; no result or error where the state has none.
        var scheduled = worker.Schedule(() => WorkerJobs.RecordAsync("later"), TimeSpan.FromHours(1));
        Assert.Equal(BackgroundWorkerStatus.InProgress, await worker.GetWorkerStatus(scheduled, default));
        await worker.DeleteJob(scheduled, default);
        Assert.Equal(BackgroundWorkerStatus.Deleted, await worker.GetWorkerStatus(scheduled, default));
        // A failed job has no result and a succeeded job has no error message, so these calls
        // return null.
        Assert.Null(await worker.GetWorkerResult<Reply>(failed, default));
        Assert.Null(await worker.GetWorkerResult(failed, default));
        Assert.Null(await worker.GetErrorMessage(succeeded, default));
    }

    [Fact]
    public async Task Scheduled_jobs_are_found_by_custom_id_requeued_and_deleted()
    {
        await using var host = await Start();
        var worker = host.Worker;
        var customId = Guid.NewGuid();
        var first = worker.Schedule(() => WorkerJobs.Later(new SimpleBackgroundJobInfo("default", customId, 0, Guid.NewGuid(), null)), TimeSpan.FromHours(1));
        var second = worker.Schedule(() => WorkerJobs.RecordAsync("second"), TimeSpan.FromHours(1));
        var third = worker.Schedule(() => WorkerJobs.RecordAsync("third"), TimeSpan.FromHours(1));

        // Only the first job carries the custom id; a random id finds nothing.
        Assert.Equal(first, await worker.GetScheduledJobIdFromCustomJobId(customId.ToString(), default));
        Assert.Null(await worker.GetScheduledJobIdFromCustomJobId(Guid.NewGuid().ToString(), default));
        Assert.True(await worker.RequeueScheduledJob(first, default));
        host.WaitForState(first, "Succeeded");
        // Once the job has run it is no longer scheduled, so requeueing or deleting it as a
        // scheduled job returns false.
        Assert.False(await worker.RequeueScheduledJob(first, default));
        Assert.False(await worker.DeleteScheduledJob(first, default));
        Assert.True(await worker.RequeueScheduledJob(second, TimeSpan.FromSeconds(1), default));
        host.WaitForState(second, "Succeeded");
        Assert.True(await worker.DeleteScheduledJob(third, default));
        Assert.Equal("Deleted", host.WaitForState(third, "Deleted"));
        // DeleteJob still deletes the succeeded job, which DeleteScheduledJob refused.
        Assert.True(await worker.DeleteJob(first, default));
        Assert.Equal("Deleted", host.WaitForState(first, "Deleted"));
    }

    [Fact]
    public async Task Failed_jobs_past_the_retention_and_unscheduled_recurring_jobs_are_deleted()
    {
        await using var host = await Start();
        var worker = host.Worker;
        var client = new BackgroundJobClient();
        // Create with a FailedState stores the job directly as Failed, so Throw never runs.
        var old = client.Create(() => WorkerJobs.Throw("old"), new FailedState(new Exception("old")));
        // With a 1 second retention, the 1.5 second gap puts only "old" past it, so exactly one
        // failed job is deleted.
        await Task.Delay(1500);
        var recent = client.Create(() => WorkerJobs.Throw("recent"), new FailedState(new Exception("recent")));
        var kept = Guid.NewGuid();
        worker.AddRecurringJob(kept.ToString(), () => WorkerJobs.Record("kept"), Cron.Daily());
        worker.AddRecurringJob(Guid.NewGuid().ToString(), () => WorkerJobs.Record("removed"), Cron.Daily());

        Assert.Equal(1, await worker.DeleteFailedJobs(TimeSpan.FromSeconds(1), default));
        // The random-id recurring job is the only one missing from the kept list, so one is
        // removed.
        Assert.Equal(1, await worker.DeleteRemovedRecurringJobs([kept, DeleteFailedJobId], default));

        Assert.Equal("Deleted", host.WaitForState(old, "Deleted"));
        Assert.Equal("Failed", host.WaitForState(recent, "Failed"));
        using var connection = JobStorage.Current.GetConnection();
        Assert.Equal(2, connection.GetRecurringJobs().Count(r => r.Id == kept.ToString() || r.Id == DeleteFailedJobId.ToString()));
    }

    [Fact]
    public async Task Queued_jobs_are_created_in_order_on_send()
    {
        await using var host = await Start();
        var queue = host.Services.GetRequiredService<IBackgroundWorkerQueue>();
        // Sending an empty queue creates no jobs.
        Assert.Empty(await queue.Send(default));

        await queue.Queue(() => WorkerJobs.Record("1"), default);
        await queue.Queue(() => WorkerJobs.RecordAsync("2"), default);
        await queue.Queue<WorkerJobs>(j => j.Run("3"), default);
        await queue.Queue<WorkerJobs>(j => j.RunAsync("4"), default);
        var ids = await queue.Send(default);

        Assert.Equal(4, ids.Count);
        // Send clears the queue, so a second call returns no ids.
        Assert.Empty(await queue.Send(default));
        // Each job's first argument shows the jobs were created in the order they were queued.
        Assert.Equal(["1", "2", "3", "4"], ids.Select(id => JobStorage.Current.GetConnection().GetJobData(id).Job.Args[0]));
        Assert.All(ids, id => host.WaitForState(id, "Succeeded"));
    }
}
