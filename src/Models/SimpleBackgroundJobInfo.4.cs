using System;
using System.Collections.Generic;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public class SimpleBackgroundJobInfo : IBackgroundJobInfo
{
    /// <summary>
    /// Chains to the constructor with jobId and passes a null parameter list, which that
    /// constructor replaces with an empty one; the list given here is then assigned on top.
    /// </summary>
    [JsonConstructor]
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId, List<KeyValuePair<string, string>> jobParameters = null)
        : this(queueName, jobId, retryAttempts, (List<KeyValuePair<string, string>>)null)
    {
        CorrelationId = correlationId;
        // JobParameters is never null after construction, so GetExtraParameters always returns a
        // list.
        JobParameters = jobParameters ?? new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Leaves JobId null.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId, List<KeyValuePair<string, string>> jobParameters = null)
    {
        QueueName = queueName;
        RetryAttempts = retryAttempts;
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? new List<KeyValuePair<string, string>>();
    }
    
    /// <summary>
    /// Leaves CorrelationId null until SetCorrelationId is called.
    /// </summary>
    public SimpleBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, List<KeyValuePair<string, string>> jobParameters = null)
    {
        JobParameters = jobParameters ?? new List<KeyValuePair<string, string>>();

        QueueName = queueName;
        JobId = jobId;
        RetryAttempts = retryAttempts;
    }

    public string QueueName { get; private set; }
    public Guid? JobId { get; private set; }
    public int RetryAttempts { get; private set; }
    public Guid? CorrelationId { get; private set; }
    public List<KeyValuePair<string, string>> JobParameters { get; set; }

    public Guid? GetJobId() => JobId;

    public int GetRetryAttempts() => RetryAttempts;

    public string GetQueueName() => QueueName;
    
    /// <summary>
    /// Jobs described by this type never ask to block concurrent runs.
    /// </summary>
    public bool GetDisallowConcurrentExecution() => false;

    public IEnumerable<KeyValuePair<string, string>> GetExtraParameters() => JobParameters;

    /// <summary>
    /// Returns this so the call can be chained where the job is queued.
    /// </summary>
    public IBackgroundJobInfo SetCorrelationId(Guid correlationId)
    {
        CorrelationId = correlationId;
        return this;
    }
}
