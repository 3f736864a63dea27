/*
 * Tests how the filter provider picks each job's queue, automatic-retry filter and concurrency
 * lock, and how the retry delay grows with the attempt number. Settings come first from a job info
 * argument, then from the method's BackgroundWorkerOptions attribute, then from defaults. Two
 * tests run a real worker host on the shared Redis server. The first checks the parameters stored
 * on jobs enqueued inside and outside an HTTP request, and what a manual requeue does. The second
 * checks configuration overrides, matched by type-name wildcards, that expire jobs, delay their
 * start and set how long their keys live.
 */
using System.Linq.Expressions;
using Hangfire;
using Hangfire.Common;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.BackgroundWorker.Services;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// A caller's job info with its own retry schedule, attempts-exceeded action and start delay.
/// </summary>
public class TunedInfo : SimpleBackgroundJobInfo, IBackgroundJobInfo
{
    public TunedInfo(string queueName, int retryAttempts, Guid correlationId) : base(queueName, retryAttempts, correlationId)
    {
    }

    public TimeSpan StartDelay { get; set; }

    /// <summary>
    /// Returns 7 for every attempt; the first test reads this back as a 7-second delay for attempt
    /// 1, in place of the 60 the attribute path gives.
    /// </summary>
    Expression<Func<long, int>>? IBackgroundJobInfo.GetDelayInSecondsByAttempt() => attempt => 7;

    /// <summary>
    /// Expected to surface as Hangfire's AttemptsExceededAction.Delete on the retry filter.
    /// </summary>
    RetryAttemptsExceededAction IBackgroundJobInfo.GetRetryAttemptExceededAction() => RetryAttemptsExceededAction.Delete;

    /// <summary>
    /// Zero unless set; the override test sets one second, so that job is seen in Scheduled before
    /// it succeeds.
    /// </summary>
    TimeSpan IBackgroundJobInfo.GetStartDelay() => StartDelay;
}

public record Ping : IRequest<string>;

public class PingHandler : IRequestHandler<Ping, string>
{
    public Task<string> Handle(Ping request, CancellationToken cancellationToken) => Task.FromResult("pong");

    /// <summary>
    /// Enqueued through the handler type; the request test expects this job's RetryEnabled
    /// parameter to be false, so a manual requeue ends in Failed.
    /// </summary>
    [BackgroundWorkerOptions(retryAttempts: 0)]
    public string Run() => "ran";
}

public class FilterJobs
{
    /// <summary>
    /// Gives the attribute-only case: queue "other", 4 attempts, a 60-second first delay and the
    /// Fail action.
    /// </summary>
    [BackgroundWorkerOptions(queue: "other", retryAttempts: 4)]
    public static void Attributed()
    {
    }

    /// <summary>
    /// With a Guid argument the provider is expected to add a DisableConcurrentExecution filter;
    /// with an int argument, building the filters throws ArgumentException.
    /// </summary>
    [BackgroundWorkerOptions(isLongRunning: true)]
    public static void LongRunning(object id)
    {
    }

    /// <summary>
    /// The retryAttempts of 0 here loses to a job info argument: passing info with 2 attempts
    /// yields 2.
    /// </summary>
    [BackgroundWorkerOptions(retryAttempts: 0)]
    public static void Throw(IBackgroundJobInfo info) => throw new InvalidOperationException("expired");
}

/// <summary>
/// The filters that set each job's queue, retries and parameters.
/// </summary>
[Collection("Redis")]
public class FilterTests
{
    private readonly RedisServer _redis;

    public FilterTests(RedisServer redis)
    {
        _redis = redis;
    }

    /// <summary>
    /// Builds a Hangfire Job from the expression and asks the provider for its filters. Single
    /// requires exactly one queue and one retry filter, so a duplicate or missing one throws here.
    /// The lock is optional and comes back null when absent.
    /// </summary>
    private static (QueueAttribute Queue, AutomaticRetryAttribute Retry, DisableConcurrentExecutionAttribute? Lock) Filters(Expression<Action> job)
    {
        var filters = new HangfireJobFilterProvider().GetFilters(Job.FromExpression(job)).Select(f => f.Instance).ToList();
        return (filters.OfType<QueueAttribute>().Single(), filters.OfType<AutomaticRetryAttribute>().Single(),
            filters.OfType<DisableConcurrentExecutionAttribute>().SingleOrDefault());
    }

    [Fact]
    public void Queue_and_retries_come_from_the_job_info_else_the_attribute_else_its_defaults()
    {
        var fromInfo = Filters(() => FilterJobs.Throw(new TunedInfo("imports", 2, Guid.NewGuid())));
        var fromAttribute = Filters(() => FilterJobs.Attributed());
        // Console.WriteLine has neither a job info argument nor the attribute, so queue "default"
        // and 10 attempts are the bare defaults.
        var fromDefaults = Filters(() => Console.WriteLine());
        var locked = Filters(() => FilterJobs.LongRunning(Guid.Empty));

        Assert.Equal(("imports", 2, 7, AttemptsExceededAction.Delete), (fromInfo.Queue.Queue, fromInfo.Retry.Attempts, fromInfo.Retry.DelayInSecondsByAttemptFunc(1), fromInfo.Retry.OnAttemptsExceeded));
        Assert.Equal(("other", 4, 60, AttemptsExceededAction.Fail), (fromAttribute.Queue.Queue, fromAttribute.Retry.Attempts, fromAttribute.Retry.DelayInSecondsByAttemptFunc(1), fromAttribute.Retry.OnAttemptsExceeded));
        Assert.Equal(("default", 10), (fromDefaults.Queue.Queue, fromDefaults.Retry.Attempts));
        Assert.Null(fromDefaults.Lock);
        Assert.NotNull(locked.Lock);
        Assert.Throws<ArgumentException>(() => Filters(() => FilterJobs.LongRunning(42)));
    }

    [Theory]
    [InlineData(1, 60)]
    [InlineData(14, 70)]
    [InlineData(50, 850)]
    [InlineData(500, 3600)]
    public void Retry_delay_grows_with_the_attempt_within_its_bounds(long attempt, int seconds)
    {
        // Fixed points of the curve: attempt 1 gives 60 s, 14 gives 70, 50 gives 850, and 500 is
        // held at 3600. A change to the formula has to keep all four.
        Assert.Equal(seconds, JobRetryService.DelayInSecondsByAttemptFunc(attempt));
    }

    [Fact]
    public async Task Jobs_made_in_a_request_carry_its_client_and_correlation_and_are_not_rerun_when_retry_is_blocked()
    {
        await using var host = await WorkerHost.StartAsync(_redis, s => s.AddScoped<PingHandler>());
        var clientId = Guid.NewGuid();
        var correlationId = Guid.NewGuid();
        var httpContext = new DefaultHttpContext();
        // The client id is read from the request's "clientid" header at enqueue time, not when the
        // job runs.
        httpContext.Request.Headers["clientid"] = clientId.ToString();
        host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;

        var handlerJob = host.Worker.Enqueue<PingHandler>(h => h.Run());
        var info = new SimpleBackgroundJobInfo("default", 0, correlationId, [new("Extra", "1")]);
        var infoJob = host.Worker.Enqueue(() => WorkerJobs.Later(info));
        // Clearing the context before the third enqueue is what leaves plainJob without a ClientId
        // parameter.
        host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = null;
        var plainJob = host.Worker.Enqueue(() => WorkerJobs.Record("plain"));

        // Parameters are stored as JSON, so strings come back quoted and the boolean bare.
        Assert.Equal(($"\"{clientId}\"", "false", "\"PingHandler\""), (host.GetJobParameter(handlerJob, "ClientId"), host.GetJobParameter(handlerJob, "RetryEnabled"), host.GetJobParameter(handlerJob, "TypeName")));
        Assert.NotNull(host.GetJobParameter(handlerJob, "XCorrelationId"));
        Assert.Equal(("true", $"\"{correlationId}\"", "\"1\""), (host.GetJobParameter(infoJob, "RetryEnabled"), host.GetJobParameter(infoJob, "XCorrelationId"), host.GetJobParameter(infoJob, "Extra")));
        Assert.Null(host.GetJobParameter(plainJob, "ClientId"));

        host.WaitForState(handlerJob, "Succeeded");
        host.WaitForState(infoJob, "Succeeded");
        Assert.Equal("1", host.GetJobParameter(handlerJob, "RunCount"));
        // The handler job has retry disabled, so its requeue should fail with the message below.
        // The info job has it enabled and runs a second time, which makes RunCount go from 1 to 2.
        BackgroundJob.Requeue(handlerJob);
        BackgroundJob.Requeue(infoJob);

        Assert.Equal("Failed", host.WaitForState(handlerJob, "Failed"));
        Assert.Equal("Manual retry is not enabled for this job", JobStorage.Current.GetConnection().GetStateData(handlerJob).Data["ExceptionMessage"]);
        host.WaitForState(infoJob, "Succeeded");
        Assert.Equal("2", host.GetJobParameter(infoJob, "RunCount"));
    }

    [Fact]
    public async Task Overrides_expire_jobs_delay_their_start_and_set_their_retention()
    {
        // Override 0 ("Tuned*") matches TunedInfo. Override 1 uses a one-character wildcard that
        // matches SimpleBackgroundJobInfo. The "global" job matches neither override and keeps the
        // 1-hour successful retention.
        await using var host = await WorkerHost.StartAsync(_redis, settings: new()
        {
            ["BackgroundJobSettings:DeleteSuccessfulOlderThan"] = "01:00:00",
            ["BackgroundJobSettings:Overrides:0:TypeName"] = "Tuned*",
            ["BackgroundJobSettings:Overrides:0:DeleteOlderThan"] = "02:00:00",
            ["BackgroundJobSettings:Overrides:0:Exceptions:InvalidOperationException:TransitionState"] = "Expired",
            ["BackgroundJobSettings:Overrides:1:TypeName"] = "SimpleBackgroundJobInf?",
            ["BackgroundJobSettings:Overrides:1:DeleteOlderThan"] = "03:00:00",
            ["BackgroundJobSettings:Overrides:1:DeleteSuccessfulOlderThan"] = "00:10:00"
        });
        var worker = host.Worker;

        var expired = worker.Enqueue(() => FilterJobs.Throw(new TunedInfo("default", 0, Guid.NewGuid())));
        var delayed = worker.Enqueue(() => WorkerJobs.Later(new TunedInfo("default", 0, Guid.NewGuid()) { StartDelay = TimeSpan.FromSeconds(1) }));
        var matched = worker.Enqueue(() => WorkerJobs.Later(new SimpleBackgroundJobInfo("default", 0, Guid.NewGuid(), null)));
        var unmatched = worker.Enqueue(() => WorkerJobs.Record("global"));

        // Throw raises InvalidOperationException, which override 0 sends to Expired, so Deleted is
        // expected rather than Failed.
        Assert.Equal("Deleted", host.WaitForState(expired, "Deleted", "Failed"));
        Assert.Equal("Scheduled", host.WaitForState(delayed, "Scheduled", "Succeeded"));
        host.WaitForState(delayed, "Succeeded");
        host.WaitForState(matched, "Succeeded");
        host.WaitForState(unmatched, "Succeeded");
        // Job hashes live under the root key "Test:{ServiceGroupName}:", the same layout as
        // "Prod:Billing:" in the connection tests.
        var prefix = $"Test:{host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["ServiceGroupName"]}:hangfire:job:";
        TimeSpan? Ttl(string id) => _redis.Multiplexer.GetDatabase().KeyTimeToLive(prefix + id);
        // Worked values: the expired job gets override 0's DeleteOlderThan of 2 h (119–120 min).
        // The matched success gets override 1's DeleteSuccessfulOlderThan of 10 min. The unmatched
        // success gets the global 1 h.
        Assert.InRange(Ttl(expired)!.Value, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(120));
        Assert.InRange(Ttl(matched)!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        Assert.InRange(Ttl(unmatched)!.Value, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
    }
}
