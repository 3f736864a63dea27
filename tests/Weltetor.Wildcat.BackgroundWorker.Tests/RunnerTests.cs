/*
 * Tests the job runners with a worker host on the shared Redis server. The checks cover the log
 * level and failure metrics of throwing jobs, the status events and replies of API jobs, per-scope
 * activation with correlation and client context, and the log levels of integration-event
 * failures. Prometheus metrics and the recording queues are static and shared by every test. The
 * tests therefore clear the queues or read each counter before acting and compare deltas.
 */
using System.Collections.Concurrent;
using System.Net;
using CorrelationId.Abstractions;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Weltetor.Wildcat.BackgroundWorker.Events;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions.Events.IntegrationEvents;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// The API test's metrics carry this type's name, "ApiInfo", as their label.
/// </summary>
public class ApiInfo : SimpleBackgroundJobInfo, IApiBackgroundJobInfo
{
    public ApiInfo() : base("default", 0, Guid.NewGuid())
    {
    }
}

public class Client : IClientContext
{
    public string Name { get; set; }
}

public class RunnerJobs : IDisposable
{
    /// <summary>
    /// Static because each job runs on its own instance; it records which instance ran and which
    /// correlation id and client context it saw.
    /// </summary>
    public static readonly ConcurrentQueue<(Guid Instance, string? CorrelationId, IClientContext? Client)> Seen = new();
    /// <summary>
    /// Incremented with Interlocked because jobs can finish on several worker threads at once.
    /// </summary>
    public static int Disposals;
    private readonly Guid _instance = Guid.NewGuid();
    private readonly ICorrelationContextAccessor _correlation;
    private readonly IClientContextFactory _clientContexts;

    public RunnerJobs(ICorrelationContextAccessor correlation, IClientContextFactory clientContexts)
    {
        _correlation = correlation;
        _clientContexts = clientContexts;
    }

    /// <summary>
    /// The client argument is not read here. The test expects the context held by the factory to be
    /// that argument, which shows the worker put it there.
    /// </summary>
    public void Look(SimpleBackgroundJobInfo info, Client client) =>
        Seen.Enqueue((_instance, _correlation.CorrelationContext?.CorrelationId, (_clientContexts as ClientContextFactory)?.ClientContext));

    [BackgroundWorkerOptions(retryAttempts: 0)]
    public static Reply Api(ApiInfo info, string failure) => failure switch
    {
        "bad" => throw new BadRequestException("bad input", "E1"),
        "locked" => throw new LockedException("locked", "42", "Order"),
        "other" => throw new InvalidOperationException("other"),
        _ => new Reply { Message = "ok" }
    };

    [BackgroundWorkerOptions(retryAttempts: 0)]
    public static void Throw(string failure) => throw (failure switch
    {
        "locked" => new LockedException("locked", "42", "Order"),
        "request" => new RequestException("request", HttpStatusCode.BadGateway),
        "print" => new PrintException("print"),
        _ => new InvalidOperationException("other")
    });

    public void Dispose() => Interlocked.Increment(ref Disposals);
}

/// <summary>
/// A job that the container holds as a singleton.
/// </summary>
public sealed class SharedJobs : IDisposable
{
    public bool Disposed { get; private set; }

    public void Run()
    {
    }

    public void Dispose() => Disposed = true;
}

public class StatusEvents : INotificationHandler<BackgroundWorkerStatusDirectEvent>
{
    /// <summary>
    /// Static because the handler is registered transient, so each event may reach a new instance.
    /// </summary>
    public static readonly ConcurrentQueue<BackgroundWorkerStatusDirectEvent> Published = new();

    public Task Handle(BackgroundWorkerStatusDirectEvent notification, CancellationToken cancellationToken)
    {
        Published.Enqueue(notification);
        return Task.CompletedTask;
    }
}

public class IntegrationEvent : IIntegrationEvent;

/// <summary>
/// A caller's handler of integration events.
/// </summary>
public class IntegrationEventRunner(ILogger logger, BackgroundJobSettings settings) : BackgroundJobRunnerBase(logger, settings)
{
    public void Fail(Exception ex) => HandleIntegrationEventException(new IntegrationEvent(), ex);
}

/// <summary>
/// The runners, the activator and the error log levels.
/// </summary>
[Collection("Redis")]
public class RunnerTests
{
    private readonly RedisServer _redis;

    public RunnerTests(RedisServer redis)
    {
        _redis = redis;
    }

    /// <summary>
    /// prometheus-net hands back the existing counter for the same name and label, so this reads
    /// its running total.
    /// </summary>
    private static double Counter(string name, string label, string job) =>
        Prometheus.Metrics.CreateCounter(name, "", label).WithLabels(job).Value;

    [Fact]
    public async Task Background_job_errors_are_logged_at_their_level_and_rethrown_with_metrics()
    {
        // Lowers InvalidOperationException from RunnerJobs jobs to Information; the other
        // exceptions keep their default.
        await using var host = await WorkerHost.StartAsync(_redis, settings: new()
        {
            ["BackgroundJobSettings:Overrides:0:TypeName"] = "RunnerJobs",
            ["BackgroundJobSettings:Overrides:0:Exceptions:InvalidOperationException:LogLevel"] = "Information"
        });
        var failures = Counter("hangfire_background_jobs_failure_count", "background_job", "RunnerJobs");

        foreach (var failure in new[] { "locked", "request", "print", "other" })
        {
            // Each job is awaited before the next is enqueued, so the log events arrive in array
            // order.
            host.WaitForState(host.Worker.Enqueue(() => RunnerJobs.Throw(failure)), "Failed");
        }

        var levels = host.Log.Events.Where(e => e.Exception is not null).Select(e => (e.Exception!.GetType().Name, e.Level)).ToList();
        Assert.Equal([("LockedException", LogEventLevel.Warning), ("RequestException", LogEventLevel.Warning),
            ("PrintException", LogEventLevel.Warning), ("InvalidOperationException", LogEventLevel.Information)], levels);
        Assert.Equal(failures + 4, Counter("hangfire_background_jobs_failure_count", "background_job", "RunnerJobs"));
        // The running-jobs gauge should fall back to zero once every job has ended.
        Assert.Equal(0, Prometheus.Metrics.CreateGauge("hangfire_current_background_jobs", "", "background_job").WithLabels("RunnerJobs").Value);
    }

    [Fact]
    public async Task Api_jobs_publish_their_status_and_turn_domain_errors_into_replies()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddTransient<INotificationHandler<BackgroundWorkerStatusDirectEvent>, StatusEvents>());
        var clientId = Guid.NewGuid();
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Headers["clientid"] = clientId.ToString();
        host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
        StatusEvents.Published.Clear();
        var (successes, failures) = (Counter("hangfire_api_jobs_success_count", "api_job", "ApiInfo"), Counter("hangfire_api_jobs_failure_count", "api_job", "ApiInfo"));

        var ok = host.Worker.Enqueue(() => RunnerJobs.Api(new ApiInfo(), "none"));
        host.WaitForState(ok, "Succeeded");
        var bad = host.Worker.Enqueue(() => RunnerJobs.Api(new ApiInfo(), "bad"));
        // The job throws but still ends Succeeded, because the exception became a BadRequestReply.
        host.WaitForState(bad, "Succeeded");
        var locked = host.Worker.Enqueue(() => RunnerJobs.Api(new ApiInfo(), "locked"));
        host.WaitForState(locked, "Succeeded");
        var other = host.Worker.Enqueue(() => RunnerJobs.Api(new ApiInfo(), "other"));
        host.WaitForState(other, "Failed");

        Assert.Equal("ok", (await host.Worker.GetWorkerResult<Reply>(ok, default))!.Message);
        var badReply = Assert.IsType<BadRequestReply>(await host.Worker.GetWorkerResult<Reply>(bad, default));
        Assert.Equal(("bad input", "E1"), (badReply.Message, badReply.ErrorCode));
        Assert.IsType<LockedReply>(await host.Worker.GetWorkerResult<Reply>(locked, default));
        Assert.Equal("other", await host.Worker.GetErrorMessage(other, default));
        // Each job publishes Running, then Updated on a normal return or Failed on any exception.
        // This includes bad and locked, which Hangfire counts as succeeded.
        Assert.Equal([(ok, BackgroundWorkerStatus.Running), (ok, BackgroundWorkerStatus.Updated), (bad, BackgroundWorkerStatus.Running),
            (bad, BackgroundWorkerStatus.Failed), (locked, BackgroundWorkerStatus.Running), (locked, BackgroundWorkerStatus.Failed),
            (other, BackgroundWorkerStatus.Running), (other, BackgroundWorkerStatus.Failed)], StatusEvents.Published.Select(e => (e.WorkerId, e.Status)));
        Assert.All(StatusEvents.Published, e => Assert.Equal(clientId, e.ClientId));
        // ok, bad and locked count as API successes (+3) and only other as a failure (+1).
        Assert.Equal((successes + 3, failures + 1), (Counter("hangfire_api_jobs_success_count", "api_job", "ApiInfo"), Counter("hangfire_api_jobs_failure_count", "api_job", "ApiInfo")));
    }

    [Fact]
    public async Task Jobs_are_activated_per_scope_with_their_correlation_and_client_context()
    {
        // RunnerJobs is scoped and SharedJobs a singleton, to show how disposal differs between
        // the two lifetimes.
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddScoped<RunnerJobs>().AddSingleton<SharedJobs>());
        var correlationId = Guid.NewGuid();
        RunnerJobs.Seen.Clear();
        RunnerJobs.Disposals = 0;

        var first = host.Worker.Enqueue<RunnerJobs>(j => j.Look(new SimpleBackgroundJobInfo("default", 0, correlationId, null), new Client { Name = "first" }));
        var second = host.Worker.Enqueue<RunnerJobs>(j => j.Look(new SimpleBackgroundJobInfo("default", 0, correlationId, null), new Client { Name = "second" }));
        host.WaitForState(first, "Succeeded");
        host.WaitForState(second, "Succeeded");

        // Two distinct instance ids show that each job got its own scope and its own instance.
        Assert.Equal(2, RunnerJobs.Seen.Select(s => s.Instance).Distinct().Count());
        // The correlation id passed in the job info is expected in the correlation context while
        // the job runs.
        Assert.All(RunnerJobs.Seen, s => Assert.Equal(correlationId.ToString(), s.CorrelationId));
        Assert.Equal(["first", "second"], RunnerJobs.Seen.Select(s => ((Client)s.Client!).Name).Order());
        // Each scope disposes its own job once, and a singleton job is left to the container.
        Assert.Equal(2, RunnerJobs.Disposals);
        host.WaitForState(host.Worker.Enqueue<SharedJobs>(j => j.Run()), "Succeeded");
        Assert.False(host.Services.GetRequiredService<SharedJobs>().Disposed);
    }

    [Fact]
    public void Integration_event_failures_are_warnings_for_domain_errors_unless_overridden()
    {
        var log = new LogSink();
        var logger = new LoggerConfiguration().WriteTo.Sink(log).CreateLogger();
        // The override key is the CLR name of the generic type, with backtick and arity. It
        // matches NotFoundException<Client> but not the non-generic NotFoundException.
        var settings = new BackgroundJobSettings
        {
            Overrides = [new() { TypeName = nameof(IntegrationEvent), Exceptions = { ["NotFoundException`1"] = new() { LogLevel = LogEventLevel.Error } } }]
        };
        var runner = new IntegrationEventRunner(logger, settings);

        runner.Fail(new NotFoundException("missing"));
        runner.Fail(new IntegrationRetryException("again"));
        runner.Fail(new InvalidOperationException("broken"));
        runner.Fail(new NotFoundException<Client>("missing client"));

        // Traced: plain NotFoundException and IntegrationRetryException default to Warning,
        // InvalidOperationException to Error, and the generic NotFoundException is raised to Error
        // by the override.
        Assert.Equal([LogEventLevel.Warning, LogEventLevel.Warning, LogEventLevel.Error, LogEventLevel.Error], log.Events.Select(e => e.Level));
    }
}
