using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public partial class ChildBackgroundJobInfo : SimpleBackgroundJobInfo, IThrottledBackgroundJobInfo
{
    /// <summary>
    /// Newtonsoft.Json uses this constructor, so a deserialized job keeps its JobId. The throttling
    /// settings are not parameters here.
    /// </summary>
    [JsonConstructor]
    public ChildBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null)
        : base(queueName, jobId, retryAttempts, correlationId, jobParameters)
    {
    }

    /// <summary>
    /// Creates a job with no JobId.
    /// </summary>
    public ChildBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null)
        : base(queueName, retryAttempts, correlationId, jobParameters)
    {
    }

    /// <summary>
    /// Returns the same instance so it can be chained after construction. A null delay becomes 30
    /// seconds, so GetThrottlingLimitExceededRetryDelay returns that value once this has run.
    /// </summary>
    public ChildBackgroundJobInfo ConfigureThrottling(
        string semaphoreId,
        TimeSpan? throttlingLimitExceededRetryDelay = null,
        ThrottlingLimitExceededAction throttlingLimitExceededAction = ThrottlingLimitExceededAction.EnqueueAndTryLater)
    {
        SemaphoreId = semaphoreId;
        ThrottlingLimitExceededRetryDelay = throttlingLimitExceededRetryDelay ?? TimeSpan.FromSeconds(30);
        ThrottlingLimitExceededAction = throttlingLimitExceededAction;

        return this;
    }

    public string GetSemaphoreId()
        => SemaphoreId;

    public TimeSpan GetThrottlingLimitExceededRetryDelay()
        => ThrottlingLimitExceededRetryDelay;
}
