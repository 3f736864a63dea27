/*
 * Runs batches through the worker against a live Redis server and checks the results that jobs
 * record in the shared static queue, the job parameters, the batch records in storage and the key
 * expiry. Each test starts its own host and registers BatchJobs as transient so the jobs can be
 * resolved.
 */
using System.Collections.Concurrent;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// The caller's job info for batch jobs.
/// </summary>
public class BatchInfo : SimpleBackgroundJobInfo, IBatchBackgroundJobInfo
{
    public BatchInfo() : base("default", 0, Guid.NewGuid())
    {
    }

    /// <summary>
    /// The parameter is written through AddOrUpdateJobParameter, so setting a batch id twice keeps
    /// only the latest value.
    /// </summary>
    public void SetBatchId(string batchId) => AddOrUpdateJobParameter("BatchId", batchId);

    public void AddOrUpdateJobParameter(string key, string value)
    {
        // Dropping every entry with the same key first keeps each key in the list once.
        JobParameters.RemoveAll(p => p.Key == key);
        JobParameters.Add(new(key, value));
    }
}

public class BatchJobs
{
    /// <summary>
    /// Static so the test can read what jobs recorded on worker threads, whichever BatchJobs
    /// instance ran them. It is concurrent because jobs run in parallel.
    /// </summary>
    public static readonly ConcurrentQueue<string> Done = new();

    public async Task Process(string item, BatchInfo info)
    {
        // The delay keeps each batch item running for a while. The ordering checked later then
        // holds only if continuations really wait for the whole batch.
        await Task.Delay(300);
        Done.Enqueue(item);
    }

    /// <summary>
    /// Takes a day, so its job is still unfinished when the batch is cancelled. Its int item is
    /// what makes a string list fail at the end of the second test.
    /// </summary>
    public static Task Schedule(int item, BatchInfo info) => Task.Delay(TimeSpan.FromDays(1));

    public Task After(string name)
    {
        Done.Enqueue(name);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Batches through IBackgroundWorker on Redis with a running server.
/// </summary>
[Collection("Redis")]
public class BatchTests
{
    private readonly RedisServer _redis;

    public BatchTests(RedisServer redis)
    {
        _redis = redis;
    }

    [Fact]
    public async Task Batch_jobs_run_then_its_continuations()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddTransient<BatchJobs>());
        var worker = host.Worker;
        // The queue is static and survives earlier tests, so it is emptied before anything is
        // enqueued.
        BatchJobs.Done.Clear();

        var (batchId, jobIds) = worker.EnqueueBatch(["a", "b", "c"], (Func<string, BatchInfo, Task>)new BatchJobs().Process, null, new BatchInfo());
        var afterId = worker.ContinueBatchWith(batchId, () => new BatchJobs().After("after"));
        var (_, nextIds) = worker.ContinueBatchWith(batchId, BatchContinuationOptions.OnlyOnSucceededState, ["d"],
            (Func<string, BatchInfo, Task>)new BatchJobs().Process, "next", new BatchInfo());

        host.WaitForState(afterId, "Succeeded");
        host.WaitForState(nextIds.Single(), "Succeeded");
        // Items run concurrently, so only the set of the first three is fixed, not their order.
        Assert.Equal(["a", "b", "c"], BatchJobs.Done.Take(3).Order());
        Assert.Equal(["after", "d"], BatchJobs.Done.Skip(3).Order());
        // Parameters are stored JSON-serialized, which is why string values come back wrapped in
        // quotes.
        Assert.Equal(["\"a\"", "\"b\"", "\"c\""], jobIds.Select(id => host.GetJobParameter(id, "ItemId")));
        Assert.All(jobIds, id => Assert.Equal($"\"{batchId}\"", host.GetJobParameter(id, "BatchId")));
        var group = host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ServiceGroupName"];
        // The raw Redis key carries the Test:{group}:hangfire: prefix. A remaining lifetime
        // between 23 hours and one day shows the batch record expires within a day.
        Assert.InRange(_redis.Multiplexer.GetDatabase().KeyTimeToLive($"Test:{group}:hangfire:batch:{batchId}")!.Value, TimeSpan.FromHours(23), TimeSpan.FromDays(1));
    }

    [Fact]
    public async Task Empty_batches_take_attached_jobs_and_cancel_deletes_what_has_not_run()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddTransient<BatchJobs>());
        var worker = host.Worker;

        var batchId = worker.CreateEmptyBatch("empty");
        var nestedId = worker.CreateEmptyBatch(batchId, "nested");
        Assert.True(worker.AttachToBatch(nestedId, () => new BatchJobs().After("attached")));
        Assert.False(worker.AttachToBatch("missing", () => new BatchJobs().After("never")));
        var (scheduledBatchId, scheduledIds) = worker.EnqueueBatch([1], (Func<int, BatchInfo, Task>)BatchJobs.Schedule, null, new BatchInfo());
        var continuationId = worker.ContinueBatchWith(scheduledBatchId, () => new BatchJobs().After("never"));

        using (var connection = JobStorage.Current.GetConnection())
        {
            // The connection goes through the storage, which adds the key prefix itself, so keys
            // are given without it.
            Assert.Equal("empty", connection.GetAllEntriesFromHash($"batch:{batchId}")["Description"]);
            Assert.Equal(batchId, connection.GetAllEntriesFromHash($"batch:{nestedId}")["Parent"]);
            var attachedId = Assert.Single(connection.GetAllItemsFromSet($"batch:{nestedId}:jobs"));
            host.WaitForState(attachedId, "Succeeded");
        }

        Assert.True(await worker.CancelBatchJob(scheduledBatchId));
        Assert.False(await worker.CancelBatchJob("missing"));
        Assert.Equal("Deleted", host.WaitForState(scheduledIds.Single(), "Deleted"));
        Assert.Equal("Deleted", host.WaitForState(continuationId, "Deleted"));
        // The string item does not match the delegate's int parameter.
        Assert.Throws<ArgumentException>(() => worker.EnqueueBatch(["x"], (Func<int, BatchInfo, Task>)BatchJobs.Schedule, null, new BatchInfo()));
    }
}
