/*
 * Starts the example host against Redis with the settings below and checks what its registrations
 * produce. It covers the Redis storage and key layout, global filters, the server's queues and
 * worker count, Autofac lifetimes, the recurring jobs present after start, the failed-job cleanup,
 * dashboard authentication and the metrics endpoint. Each test builds its own host, and all share
 * the Redis collection.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Autofac;
using Autofac.Features.Indexed;
using Hangfire;
using Hangfire.Pro.Redis;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;
using Weltetor.Wildcat.BackgroundWorker.Hangfire;
using Weltetor.Wildcat.BackgroundWorker.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;
using Weltetor.Wildcat.BackgroundWorker.Metrics;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

public class ExampleJobs
{
    public static void Record(IBackgroundJobInfo info)
    {
    }

    /// <summary>
    /// The body is empty because the job is created directly in the failed state and never runs. It
    /// only has to be a job the cleanup can delete.
    /// </summary>
    [BackgroundWorkerOptions(retryAttempts: 0)]
    public static void Fail()
    {
    }
}

/// <summary>
/// The worker, its server, the container registrations, the recurring jobs at start, the dashboard
/// and the metrics, through the example host's registrations.
/// </summary>
[Collection("Redis")]
public class ExampleHostTests
{
    private const string CleanupJobId = "2a6e95a5-21dd-42c1-9754-3b09ea6bcf6e";

    /// <summary>
    /// A zero retention period lets the cleanup delete a failed job however recent it is. The cron
    /// expression is the one checked on the scheduled cleanup job.
    /// </summary>
    private static readonly Dictionary<string, string> Settings = new()
    {
        ["Dashboard:Password"] = "secret",
        ["DeleteFailedBackgroundJobOptions:CronExpression"] = "0 3 * * *",
        ["DeleteFailedBackgroundJobOptions:RetentionPeriod"] = "0"
    };

    private readonly RedisServer _redis;

    public ExampleHostTests(RedisServer redis)
    {
        _redis = redis;
    }

    [Fact]
    public async Task Worker_keeps_jobs_in_redis_under_the_root_key_with_the_library_settings()
    {
        await using var host = await WorkerHost.StartExampleAsync(_redis, Settings);
        var group = host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ServiceGroupName"];

        var jobId = host.Worker.Enqueue(() => ExampleJobs.Record(new SimpleBackgroundJobInfo("default", 0, Guid.NewGuid(), null)));

        host.WaitForState(jobId, "Succeeded");
        Assert.IsType<RedisStorage>(JobStorage.Current);
        // The job hash is read with the raw key, whose prefix starts with Production: here.
        var job = _redis.Multiplexer.GetDatabase().HashGetAll($"Production:{group}:hangfire:job:{jobId}").ToDictionary(e => e.Name.ToString(), e => e.Value.ToString());
        // Serialized arguments carry $type entries, so the concrete info type survives the round
        // trip.
        Assert.Contains("$type", job["Arguments"]);
        Assert.Equal("\"SimpleBackgroundJobInfo\"", host.GetJobParameter(jobId, "TypeName"));
        Assert.Contains(GlobalJobFilters.Filters, f => f.Instance is HangfireJobInterceptorFilter);
        Assert.Contains(GlobalJobFilters.Filters, f => f.Instance.GetType().Name == "BatchStateFilter");
        // Registering only the API runner must give every descriptor that runner type.
        var apiOnly = new ServiceCollection().AddHangfireApiJobRunner<Reply, BadRequestReply, RequestErrorReply, LockedReply, NotFoundReply, GenericNotFoundReply>();
        Assert.All(apiOnly, d => Assert.Equal(typeof(HangfireApiBackgroundJobRunner<Reply, BadRequestReply, RequestErrorReply, LockedReply, NotFoundReply, GenericNotFoundReply>), d.ImplementationType));
    }

    [Fact]
    public async Task Server_works_the_named_queues()
    {
        await using var host = await WorkerHost.StartExampleAsync(_redis, Settings);

        var server = Assert.Single(JobStorage.Current.GetMonitoringApi().Servers());

        Assert.Equal(["default", "recurring-jobs"], server.Queues);
        // Five workers per processor.
        Assert.Equal(Environment.ProcessorCount * 5, server.WorkersCount);
    }

    [Fact]
    public async Task Container_gives_a_worker_per_scope_and_one_metrics_manager_and_keyed_factory()
    {
        await using var host = await WorkerHost.StartExampleAsync(_redis, Settings);
        var root = host.Services.GetRequiredService<ILifetimeScope>();

        using var first = root.BeginLifetimeScope();
        using var second = root.BeginLifetimeScope();

        Assert.IsType<HangfireWorker>(first.Resolve<IBackgroundWorker>());
        Assert.Same(first.Resolve<IBackgroundWorker>(), first.Resolve<IBackgroundWorker>());
        // The worker is scoped: the same within one lifetime scope, different across two.
        Assert.NotSame(first.Resolve<IBackgroundWorker>(), second.Resolve<IBackgroundWorker>());
        Assert.NotSame(first.Resolve<IBackgroundWorkerQueue>(), second.Resolve<IBackgroundWorkerQueue>());
        // The metrics manager is one instance across scopes.
        Assert.Same(first.Resolve<IHangfireMetricsManager>(), second.Resolve<IHangfireMetricsManager>());
        Assert.NotNull(root.Resolve<IIndex<RedisConnectionType, IRedisConnectionFactory>>()[RedisConnectionType.BackgroundWorker]);
        // The connection factory is only reachable keyed by connection type, not unkeyed.
        Assert.False(root.IsRegistered<IRedisConnectionFactory>());
    }

    [Fact]
    public async Task Start_schedules_the_cleanup_job_removes_stale_recurring_jobs_and_the_cleanup_deletes_failed_jobs()
    {
        var stale = Guid.NewGuid().ToString();
        await using (var first = await WorkerHost.StartExampleAsync(_redis, Settings))
        {
            // The time zone id given here is not a valid one, yet the stored job shows UTC.
            first.Worker.AddRecurringJob(stale, () => Console.WriteLine("stale"), "0 1 * * *", "Nowhere/City");
            using var connection = JobStorage.Current.GetConnection();
            Assert.Equal("UTC", connection.GetAllEntriesFromHash($"recurring-job:{stale}")["TimeZoneId"]);
        }

        // A fresh service group isolates the recurring jobs left by other tests, so the start
        // below should leave exactly one.
        var group = "example-" + Guid.NewGuid().ToString("N");
        var settings = new Dictionary<string, string>(Settings) { ["ServiceGroupName"] = group };
        await using (var setup = await WorkerHost.StartExampleAsync(_redis, settings))
        {
            // This job is added under the new group only so the next start has something stale to
            // remove.
            setup.Worker.AddRecurringJob(stale, () => Console.WriteLine("stale"), "0 1 * * *");
        }

        await using var host = await WorkerHost.StartExampleAsync(_redis, settings);
        using (var connection = JobStorage.Current.GetConnection())
        {
            var recurring = Assert.Single(connection.GetRecurringJobs());
            // After start, only the cleanup job remains, on the configured cron and a fixed time
            // zone.
            Assert.Equal((CleanupJobId, "0 3 * * *", "Europe/Stockholm"), (recurring.Id, recurring.Cron, recurring.TimeZoneId));
        }

        var failed = new BackgroundJobClient().Create(() => ExampleJobs.Fail(), new FailedState(new Exception("failed")));
        // Triggering runs the cleanup now instead of waiting for its schedule.
        var cleanup = RecurringJob.TriggerJob(CleanupJobId);

        host.WaitForState(cleanup, "Succeeded");
        Assert.Equal("Deleted", host.WaitForState(failed, "Deleted"));
        // A content root with no settings file lacks required configuration, and building the host
        // throws.
        Assert.Throws<ArgumentNullException>(() => WorkerHost.BuildExample(_redis,
            new Dictionary<string, string> { ["contentRoot"] = Directory.CreateTempSubdirectory().FullName }));
    }

    [Fact]
    public async Task Dashboard_needs_the_dashboard_user_and_metrics_read_storage()
    {
        await using var host = await WorkerHost.StartExampleAsync(_redis, Settings);
        // The example host is a WebApplication, so its first listening URL serves the dashboard
        // and metrics.
        using var http = new HttpClient { BaseAddress = new Uri(((Microsoft.AspNetCore.Builder.WebApplication)host.Host).Urls.First()) };

        async Task<HttpStatusCode> Dashboard(string? credentials)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/hangfire");
            if (credentials is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return (await http.SendAsync(request)).StatusCode;
        }

        // No credentials and a wrong password are both refused; only the configured user and
        // password get through.
        Assert.Equal(HttpStatusCode.Unauthorized, await Dashboard(null));
        Assert.Equal(HttpStatusCode.Unauthorized, await Dashboard("Dashboard-User:wrong"));
        Assert.Equal(HttpStatusCode.OK, await Dashboard("Dashboard-User:secret"));

        var metrics = await http.GetStringAsync("/metrics");
        // One recurring job, the cleanup, and the same worker count the server reports.
        Assert.Contains("hangfire_current_recurring 1", metrics);
        Assert.Contains($"hangfire_current_workers {Environment.ProcessorCount * 5}", metrics);
    }
}
