namespace Weltetor.Wildcat.BackgroundWorker.Models;

using Newtonsoft.Json;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;

public partial class SimpleBackgroundJobInfo : IBackgroundJobInfo
{
    /// <summary>
    /// Used by Newtonsoft.Json on deserialization, so every persisted field including CorrelationId
    /// is restored.
    /// </summary>
    [JsonConstructor]
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId) : 
        this(queueName, jobId, retryAttempts)
    {
        CorrelationId = correlationId;
    }
    
    public SimpleBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId)
    {
        QueueName = queueName;
        RetryAttempts = retryAttempts;
        CorrelationId = correlationId;
    }

    /// <summary>
    /// Leaves CorrelationId at Guid.Empty until SetCorrelationId is called.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts)
    {
        QueueName = queueName;
        JobId = jobId;
        RetryAttempts = retryAttempts;
    }

    public Guid? GetJobId() => JobId;

    public int GetRetryAttempts() => RetryAttempts;

    public string GetQueueName() => QueueName;

    /// <summary>
    /// Always false, so jobs described by this class may run concurrently with others of the same
    /// kind.
    /// </summary>
    public bool GetDisallowConcurrentExecution() => false;

    /// <summary>
    /// Mutates this instance and returns it, so calls can be chained.
    /// </summary>
    public IBackgroundJobInfo SetCorrelationId(Guid correlationId) {
        CorrelationId = correlationId;
        return this;
    }
}
