using System.Linq.Expressions;
using Hangfire;

namespace Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;

/// <summary>
/// The surface that callers use to create and manage background jobs.
/// </summary>
public interface IBackgroundWorker
{
    string Enqueue(Expression<Action> methodCall);

    string Enqueue(Expression<Func<Task>> methodCall);

    string Enqueue<T>(Expression<Action<T>> methodCall);

    string Enqueue<T>(Expression<Func<T, Task>> methodCall);

    (string BatchId, IEnumerable<string> JobIds) EnqueueBatch<TItem>(IEnumerable<TItem> items, Delegate methodCall, string? description, params object[] parameters);

    string CreateEmptyBatch(string batchName);

    string CreateEmptyBatch(string batchId, string batchName);

    bool AttachToBatch(string batchId, Expression<Func<Task>> methodCall);

    string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay);

    string Schedule(string queueName, Expression<Func<Task>> methodCall, TimeSpan delay);

    (string BatchId, IEnumerable<string> JobIds) ContinueBatchWith<TItem>(string parentBatchId, BatchContinuationOptions batchContinuationOptions, IEnumerable<TItem> items, Delegate methodCall, string description, params object[] parameters);

    string ContinueBatchWith(string batchId, Expression<Func<Task>> methodCall);

    string ContinueBatchWith(string batchId, Expression<Func<Task>> methodCall, BatchContinuationOptions options);

    string ContinueJobWith(string parentId, Expression<Action> methodCall, JobContinuationOptions options);

    string ContinueJobWith(string parentId, Expression<Func<Task>> methodCall, JobContinuationOptions options);

    void SetJobParameter(string jobId, string paramName, string value);

    void AddRecurringJob(string jobId, Expression<Action> methodCall, string cronExpression, string? timeZoneId = null);

    Task<BackgroundWorkerStatus> GetWorkerStatus(string jobId, CancellationToken cancellationToken);

    Task<T?> GetWorkerResult<T>(string workerId, CancellationToken cancellationToken);

    Task<string?> GetWorkerResult(string workerId, CancellationToken cancellationToken);

    Task<string?> GetErrorMessage(string workerId, CancellationToken cancellationToken);

    Task<long> DeleteFailedJobs(TimeSpan retentionPeriod, CancellationToken cancellationToken);

    Task<long> DeleteRemovedRecurringJobs(List<Guid> existingJobIds, CancellationToken cancellationToken);

    Task<string?> GetScheduledJobIdFromCustomJobId(string customJobId, CancellationToken cancellationToken);

    Task<string?> GetScheduledJobIdFromCustomIdAndKey(string customJobId, string customJobIdKey, CancellationToken cancellationToken);

    Task<bool> RequeueScheduledJob(string jobId, CancellationToken cancellationToken);

    Task<bool> RequeueScheduledJob(string jobId, TimeSpan delay, CancellationToken cancellationToken);

    Task<bool> DeleteScheduledJob(string jobId, CancellationToken cancellationToken);

    Task<bool> DeleteJob(string jobId, CancellationToken cancellationToken);

    Task<bool> CancelBatchJob(string batchId);

    void AddOrUpdateSemaphore(string semaphoreId, int maxCount, string? description = null);
}

/// <summary>
/// Collects jobs in memory and creates them together on Send.
/// </summary>
public interface IBackgroundWorkerQueue
{
    Task Queue(Expression<Action> methodCall, CancellationToken cancellationToken);

    Task Queue(Expression<Func<Task>> methodCall, CancellationToken cancellationToken);

    Task Queue<T>(Expression<Action<T>> methodCall, CancellationToken cancellationToken);

    Task Queue<T>(Expression<Func<T, Task>> methodCall, CancellationToken cancellationToken);

    Task<List<string>> Send(CancellationToken cancellationToken);
}

/// <summary>
/// A job argument that carries the job's own settings: queue, retries, correlation id and extra
/// job parameters.
/// </summary>
public interface IBackgroundJobInfo
{
    Guid? CorrelationId { get; }

    Guid? GetJobId();

    int GetRetryAttempts();

    string GetQueueName();

    bool GetDisallowConcurrentExecution();

    IEnumerable<KeyValuePair<string, string>> GetExtraParameters();

    IBackgroundJobInfo SetCorrelationId(Guid correlationId);

    /// <summary>
    /// Null uses the shared retry schedule.
    /// </summary>
    Expression<Func<long, int>>? GetDelayInSecondsByAttempt();

    RetryAttemptsExceededAction GetRetryAttemptExceededAction();

    string GetTypeName();

    TimeSpan GetStartDelay();
}

public interface IThrottledBackgroundJobInfo
{
    string GetSemaphoreId();

    string GetMutexId();

    ThrottlingLimitExceededAction GetThrottlingLimitExceededAction();

    TimeSpan GetThrottlingLimitExceededRetryDelay();
}

/// <summary>
/// The job info shared by every job of a batch; the batch id and each job's item id are written
/// to it before the job is created.
/// </summary>
public interface IBatchBackgroundJobInfo : IBackgroundJobInfo
{
    void SetBatchId(string batchId);

    void AddOrUpdateJobParameter(string key, string value);
}

/// <summary>
/// Marks a job argument of a job started through the API.
/// </summary>
public interface IApiBackgroundJobInfo
{
}

/// <summary>
/// Names of the job parameters that the worker stores.
/// </summary>
public class BackgroundJobParameterStore
{
    public string ItemId { get; set; }

    public string CustomJobId { get; set; }
}

public enum BackgroundWorkerStatus
{
    InProgress,
    Successful,
    Error,
    Deleted,
    Running,
    Updated,
    Failed
}

/// <summary>
/// Same values as Hangfire's JobContinuationOptions.
/// </summary>
public enum JobContinuationOptions
{
    OnAnyFinishedState = 0,
    OnlyOnSucceededState = 1
}

public enum ThrottlingLimitExceededAction
{
    RequeueToTheBackOfQueue,
    Delete,
    Fail
}

public enum RetryAttemptsExceededAction
{
    Fail,
    Delete
}

public enum BackgroundJobState
{
    Failed,
    Expired
}
