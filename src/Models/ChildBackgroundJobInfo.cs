/*
 * Holds a background job's queue, id, retry count, correlation id and parameters, plus the
 * settings for throttling it by a named semaphore. A caller builds it with a public constructor,
 * then calls ConfigureThrottling to fill the throttling fields. The private constructor rebuilds
 * it from JSON.
 */
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public class ChildBackgroundJobInfo
    : SimpleBackgroundJobInfo, IThrottledBackgroundJobInfo
{
    public ChildBackgroundJobInfo(
        string queueName,
        Guid? jobId,
        int retryAttempts,
        Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null
    ) : base(queueName, jobId, retryAttempts, correlationId, jobParameters)
    {
    }

    public ChildBackgroundJobInfo(
        string queueName,
        int retryAttempts,
        Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null
    ) : base(queueName, retryAttempts, correlationId, jobParameters)
    {
    }

    [JsonConstructor]
    private ChildBackgroundJobInfo(
        string queueName,
        Guid? jobId,
        int retryAttempts,
        Guid correlationId,
        string semaphoreId,
        List<KeyValuePair<string, string>>? jobParameters = null
    ) : base(queueName, jobId, retryAttempts, correlationId, jobParameters)
    {
        // Restores SemaphoreId on deserialization; the throttling delay and action are not
        // constructor parameters, so Json.NET sets them through their JsonProperty setters.
        SemaphoreId = semaphoreId;
    }

    /// <summary>
    /// Until this runs, SemaphoreId is null, the delay is TimeSpan.Zero and the action is the
    /// enum's zero value. It changes this instance and returns it, so it can follow a constructor:
    /// ConfigureThrottling("s") alone gives a 30-second delay and requeues the job to the back of
    /// the queue.
    /// </summary>
    public ChildBackgroundJobInfo ConfigureThrottling(
        string semaphoreId,
        TimeSpan? throttlingLimitExceededRetryDelay = null,
        ThrottlingLimitExceededAction throttlingLimitExceededAction
            = ThrottlingLimitExceededAction.RequeueToTheBackOfQueue)
    {
        SemaphoreId = semaphoreId;
        ThrottlingLimitExceededRetryDelay
            = throttlingLimitExceededRetryDelay ?? TimeSpan.FromSeconds(30);
        ThrottlingLimitExceededAction = throttlingLimitExceededAction;

        return this;
    }

    /// <summary>
    /// Has no JsonProperty attribute, so Json.NET does not use its private setter, and the private
    /// constructor sets it instead.
    /// </summary>
    public string SemaphoreId { get; private set; }

    [JsonProperty]
    public TimeSpan ThrottlingLimitExceededRetryDelay { get; private set; }

    [JsonProperty]
    public ThrottlingLimitExceededAction ThrottlingLimitExceededAction { get; private set; }

    public string GetSemaphoreId() => SemaphoreId;

    /// <summary>
    /// Always returns an empty id; only the semaphore id can be configured here.
    /// </summary>
    public string GetMutexId() => string.Empty;

    public TimeSpan GetThrottlingLimitExceededRetryDelay() =>
        ThrottlingLimitExceededRetryDelay;

    public ThrottlingLimitExceededAction GetThrottlingLimitExceededAction() =>
        ThrottlingLimitExceededAction;
}
