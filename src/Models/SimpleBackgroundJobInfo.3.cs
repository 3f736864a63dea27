using System;
using System.Collections.Generic;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public partial class SimpleBackgroundJobInfo : IBackgroundJobInfo
{
    /// <summary>
    /// Chains to the job-id constructor, then sets the correlation id, which that constructor never
    /// assigns.
    /// </summary>
    [JsonConstructor]
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>> jobParameters = null) : this(queueName,
        jobId, retryAttempts, jobParameters)
    {
        CorrelationId = correlationId;
        // Repeats the null-to-empty fallback so JobParameters is never null after construction.
        JobParameters = jobParameters ?? [];
    }

    /// <summary>
    /// Leaves JobId null, so GetJobId returns null for jobs built this way.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>> jobParameters = null)
    {
        QueueName = queueName;
        RetryAttempts = retryAttempts;
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? [];
    }

    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, List<KeyValuePair<string, string>> jobParameters = null)
    {
        JobParameters = jobParameters ?? [];
        QueueName = queueName;
        JobId = jobId;
        RetryAttempts = retryAttempts;
    }

    public Guid? GetJobId() => JobId;

    public int GetRetryAttempts() => RetryAttempts;

    public string GetQueueName() => QueueName;

    /// <summary>
    /// Always false, so these jobs never request exclusive execution.
    /// </summary>
    public bool GetDisallowConcurrentExecution() => false;

    public IEnumerable<KeyValuePair<string, string>> GetExtraParameters() => JobParameters;

    /// <summary>
    /// Mutates this instance and returns it so calls can be chained.
    /// </summary>
    public IBackgroundJobInfo SetCorrelationId(Guid correlationId)
    {
        CorrelationId = correlationId;
        
        return this;
    }
}
