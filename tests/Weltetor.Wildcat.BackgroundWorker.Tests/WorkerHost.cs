/*
 * Builds and starts hosts for the worker tests, either a generic host wired through Autofac,
 * in-memory configuration and the library's Hangfire registration calls, or the example web
 * application fed with command-line arguments. Each host gets a ServiceGroupName with a fresh GUID
 * and the test Redis address, and every Serilog event of a generic host lands in a LogSink queue
 * that tests read. The helper methods poll Hangfire's process-wide JobStorage.Current for job
 * states and parameters. Disposal stops the host and strips the filters and filter providers left
 * in Hangfire's static lists, so one host should be disposed before the next starts.
 */
using System.Collections.Concurrent;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Hangfire;
using Hangfire.Common;
using Microsoft.AspNetCore.Builder;
using Weltetor.Wildcat.BackgroundWorker.Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Weltetor.Wildcat.BackgroundWorker.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// Reply fills the success type argument of AddHangfireJobWorker, and the tests read job results
/// back as this type.
/// </summary>
public class Reply
{
    public string Message { get; set; }
    public string ErrorCode { get; set; }
}

/// <summary>
/// These five empty subclasses only fill the error-reply type arguments of AddHangfireJobWorker, in
/// the order given there.
/// </summary>
public class BadRequestReply : Reply;
public class RequestErrorReply : Reply;
public class LockedReply : Reply;
public class NotFoundReply : Reply;
public class GenericNotFoundReply : Reply;

/// <summary>
/// Log events written through the registered Serilog logger.
/// </summary>
public class LogSink : ILogEventSink
{
    /// <summary>
    /// Hangfire worker threads can call Emit while a test enumerates Events, and the concurrent
    /// queue allows both at once.
    /// </summary>
    public ConcurrentQueue<LogEvent> Events { get; } = new();

    public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
}

/// <summary>
/// A worker host joined as the example joins the library: Autofac with RegisterHangfireWorker, the
/// example's host services, AddHangfireJobWorker (or, with throttling, the background-only worker),
/// AddBackgroundWorkerJobs and one server; or the example itself.
/// Each runs under a root key of its own on the tests' Redis.
/// </summary>
public sealed class WorkerHost : IAsyncDisposable
{
    /// <summary>
    /// Instances come only from the static start methods, after the host is already running.
    /// </summary>
    private WorkerHost(IHost host, LogSink log)
    {
        Host = host;
        Log = log;
    }

    public IHost Host { get; }

    public LogSink Log { get; }

    public IServiceProvider Services => Host.Services;

    /// <summary>
    /// The worker is resolved anew on each access rather than cached.
    /// </summary>
    public IBackgroundWorker Worker => Services.GetRequiredService<IBackgroundWorker>();

    private static IHostBuilder CreateBuilder(RedisServer redis, Action<IServiceCollection>? configure,
        bool throttling, Dictionary<string, string?>? settings, LogSink log)
    {
        // The Debug minimum lets debug events reach the sink; this logger is registered in the
        // container below, not set as Serilog's global logger.
        var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(log).CreateLogger();
        // The second in-memory source is added after the defaults, so a settings entry with the
        // same key, such as ServiceGroupName, replaces the default value.
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseEnvironment("Test")
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(builder => builder.RegisterHangfireWorker())
            .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ServiceGroupName"] = "test-" + Guid.NewGuid().ToString("N"),
                ["BackgroundWorkerRedisConnectionOptions:Address"] = redis.Address
            }).AddInMemoryCollection(settings ?? new()))
            .ConfigureServices((context, services) =>
            {
                services.AddHostServices(context.Configuration);
                services.AddSingleton<ILogger>(logger);
                services.AddSingleton(log);
                // Test registrations run after the host services and before the worker
                // registrations.
                configure?.Invoke(services);

                // With throttling, the background-only worker is registered with a minimum
                // throttle delay of 1 second; otherwise the full job worker is registered with the
                // reply types above.
                if (throttling)
                    services.AddHangfireBackgroundJobWorker(minimumThrottleDelayInSeconds: 1);
                else
                    services.AddHangfireJobWorker<Reply, BadRequestReply, RequestErrorReply, LockedReply, NotFoundReply, GenericNotFoundReply>();

                services.AddBackgroundWorkerJobs();

                services.AddHangfireWorkerServer(options =>
                {
                    options.ServerName = "test-server";
                    // Only these three queues are served, so a job sent to any other queue, such
                    // as "nowhere" in the tests, stays enqueued.
                    options.Queues = ["default", "recurring-jobs", "other"];
                    options.WorkerCount = 4;
                }, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
            });
    }

    public static async Task<WorkerHost> StartAsync(RedisServer redis, Action<IServiceCollection>? configure = null,
        bool throttling = false, Dictionary<string, string?>? settings = null)
    {
        var log = new LogSink();
        var host = CreateBuilder(redis, configure, throttling, settings, log).Build();
        await host.StartAsync();
        return new WorkerHost(host, log);
    }

    /// <summary>
    /// The example host, started with these settings over its own.
    /// </summary>
    public static async Task<WorkerHost> StartExampleAsync(RedisServer redis, Dictionary<string, string> settings)
    {
        var app = BuildExample(redis, settings);
        await app.StartAsync();
        // This LogSink is not attached to the example's logger, so Log stays empty for example
        // hosts.
        return new WorkerHost(app, new LogSink());
    }

    /// <summary>
    /// Defaults come first and settings follow, each pair becoming a --key=value argument;
    /// duplicate keys are not removed, so both arguments are passed. Port 0 lets the system pick a
    /// free port.
    /// </summary>
    public static WebApplication BuildExample(RedisServer redis, Dictionary<string, string> settings) =>
        ExampleHost.Build(new Dictionary<string, string>
            {
                ["urls"] = "http://127.0.0.1:0",
                ["ServiceGroupName"] = "example-" + Guid.NewGuid().ToString("N"),
                ["BackgroundWorkerRedisConnectionOptions:Address"] = redis.Address
            }.Concat(settings).Select(s => $"--{s.Key}={s.Value}").ToArray());

    /// <summary>
    /// Waits until the job is in the state, or fails after the timeout.
    /// </summary>
    public string WaitForState(string jobId, params string[] states)
    {
        // This reads Hangfire's static JobStorage.Current, not a storage resolved from this host.
        using var connection = JobStorage.Current.GetConnection();
        // 300 polls of 50 ms give a timeout of about 15 seconds, plus the time of each read.
        for (var i = 0; i < 300; i++)
        {
            var state = connection.GetStateData(jobId)?.Name;
            // A missing job has no state name, so polling continues until the timeout.
            if (states.Contains(state)) return state!;
            Thread.Sleep(50);
        }

        throw new TimeoutException($"Job {jobId} is in {connection.GetStateData(jobId)?.Name}, not in {string.Join(", ", states)}");
    }

    public string? GetJobParameter(string jobId, string name)
    {
        using var connection = JobStorage.Current.GetConnection();
        return connection.GetJobParameter(jobId, name);
    }

    /// <summary>
    /// Stops the host and takes the filters that its configuration added out of Hangfire's global
    /// filters, so the next host starts clean.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        // Matches are copied to a list first, so the loop does not modify the collection it
        // enumerates.
        foreach (var filter in GlobalJobFilters.Filters.Where(f => f.Instance is HangfireJobInterceptorFilter).ToList())
        {
            GlobalJobFilters.Filters.Remove(filter.Instance);
        }

        // Only providers of these two types are removed; other providers stay registered.
        foreach (var provider in JobFilterProviders.Providers.Where(p => p is HangfireJobFilterProvider or HangfireThrottledJobFilterProvider).ToList())
        {
            JobFilterProviders.Providers.Remove(provider);
        }
    }
}
