/*
 * Holds a background job's queue name, optional job id, retry count, optional correlation id and
 * string key-value parameters, and exposes them through IBackgroundJobInfo getter methods. Most
 * other getters return fixed values: concurrent execution allowed, no start delay, the shared
 * retry schedule, and Fail once retries run out.
 */
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public class SimpleBackgroundJobInfo : IBackgroundJobInfo
{
    /// <summary>
    /// Json.NET calls this one. It chains to the job-id constructor, which sets the queue, id,
    /// retries and parameters, and then adds the correlation id.
    /// </summary>
    [JsonConstructor]
    public SimpleBackgroundJobInfo(
        string queueName,
        Guid? jobId,
        int retryAttempts,
        Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null
    ) : this(queueName, jobId, retryAttempts)
    {
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Leaves JobId null.
    /// </summary>
    public SimpleBackgroundJobInfo(
        string queueName,
        int retryAttempts,
        Guid correlationId,
        List<KeyValuePair<string, string>>? jobParameters = null
    )
    {
        QueueName = queueName;
        RetryAttempts = retryAttempts;
        CorrelationId = correlationId;
        JobParameters = jobParameters ?? new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Leaves CorrelationId null until SetCorrelationId is called.
    /// </summary>
    public SimpleBackgroundJobInfo(
        string queueName,
        Guid? jobId,
        int retryAttempts,
        List<KeyValuePair<string, string>>? jobParameters = null
    )
    {
        // A null argument becomes an empty list, as in the other constructors, so the parameter
        // list starts out non-null.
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

    public bool GetDisallowConcurrentExecution() => false;

    /// <summary>
    /// Returns the stored list itself, so any change to it is seen both through the result and
    /// through JobParameters.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetExtraParameters() => JobParameters;

    /// <summary>
    /// Changes this instance and returns it, so calls can be chained.
    /// </summary>
    public IBackgroundJobInfo SetCorrelationId(Guid correlationId)
    {
        CorrelationId = correlationId;
        return this;
    }

    /// <summary>
    /// Null: retries follow the shared retry schedule.
    /// </summary>
    public Expression<Func<long, int>>? GetDelayInSecondsByAttempt() => null;

    public RetryAttemptsExceededAction GetRetryAttemptExceededAction() => RetryAttemptsExceededAction.Fail;

    /// <summary>
    /// The name of the job info's own type, so that settings can name a derived job info.
    /// </summary>
    public string GetTypeName() => GetType().Name;

    public TimeSpan GetStartDelay() => TimeSpan.Zero;
}
