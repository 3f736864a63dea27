using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public partial class SimpleBackgroundJobInfo : IBackgroundJobInfo
{
    /// <summary>
    /// The chained constructor gets null parameters and creates an empty list. Line 57 then
    /// replaces it with the caller's list, so JobParameters is never null.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null)
        : this(queueName, jobId, retryAttempts, null)
    {
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? new();
    }

    /// <summary>
    /// JobId is never assigned here and stays null.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null)
    {
        QueueName = queueName;
        RetryAttempts = retryAttempts;
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? new();
    }

    /// <summary>
    /// CorrelationId stays Guid.Empty unless SetCorrelationId is called later.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts,
        List<KeyValuePair<string, string>>? jobParameters = null)
    {
        JobParameters = jobParameters ?? new();
        QueueName = queueName;
        JobId = jobId;
        RetryAttempts = retryAttempts;
    }

    public Guid? GetJobId()
        => JobId;

    public int GetRetryAttempts()
        => RetryAttempts;

    public string GetQueueName()
        => QueueName;

    /// <summary>
    /// Always false, so jobs of this type are never barred from running concurrently.
    /// </summary>
    public bool GetDisallowConcurrentExecution()
        => false;

    public IEnumerable<KeyValuePair<string, string>> GetExtraParameters()
        => JobParameters;

    /// <summary>
    /// Changes this instance in place and returns it for chaining.
    /// </summary>
    public IBackgroundJobInfo SetCorrelationId(Guid correlationId)
    {
        CorrelationId = correlationId;
        return this;
    }
}
