/*
 * Wraps Hangfire and its batch, throttling and storage APIs behind IBackgroundWorker. Jobs are
 * enqueued, scheduled, continued, grouped into batches or made recurring through Hangfire's
 * clients, while status, results and cleanup read JobStorage.Current through its monitoring API or
 * storage connections. One storage connection is opened lazily on first use and kept until
 * Dispose, and the remaining reads open their own scoped connections. The two item-batch builders
 * check the delegate's signature, then create one child job per item, with the item as first
 * argument followed by the caller's parameters. JobStorage.Current must be configured before any
 * member that touches storage runs.
 */
using Hangfire;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.Storage;
using Hangfire.States;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using TimeZoneConverter;
using JobContinuationOptions = Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.JobContinuationOptions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire
{
    public class HangfireWorker : IBackgroundWorker, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Cached connection shared by SetJobParameter and the result and error readers; it stays
        /// open across calls until Dispose closes it.
        /// </summary>
        private IStorageConnection _storage;

        public HangfireWorker(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Opens the connection on first access only, so a worker that never reads storage never
        /// opens one.
        /// </summary>
        private IStorageConnection Storage => _storage ??= JobStorage.Current.GetConnection();

        /// <summary>
        /// Each Enqueue overload passes the expression to BackgroundJob.Enqueue, which records the
        /// target method with its evaluated arguments and returns the new job id.
        /// </summary>
        public string Enqueue(Expression<Action> methodCall)
        {
            return BackgroundJob.Enqueue(methodCall);
        }

        public string Enqueue(Expression<Func<Task>> methodCall)
        {
            return BackgroundJob.Enqueue(methodCall);
        }

        public string Enqueue<T>(Expression<Action<T>> methodCall)
        {
            return BackgroundJob.Enqueue(methodCall);
        }

        public string Enqueue<T>(Expression<Func<T, Task>> methodCall)
        {
            return BackgroundJob.Enqueue(methodCall);
        }

        /// <summary>
        /// Builds a new batch with one enqueued child job per item and returns the batch id with
        /// the child ids in item order; an empty items sequence yields a batch with no children.
        /// </summary>
        public (string BatchId, IEnumerable<string> JobIds) EnqueueBatch<TItem>(
            IEnumerable<TItem> items,
            Delegate methodCall,
            string? description,
            params object[] parameters)
        {
            // The first parameter must be exactly TItem, so a method taking a base type or
            // interface of TItem is rejected as well.
            if (methodCall.Method.GetParameters().Length == 0
                || methodCall.Method.GetParameters()[0].ParameterType != typeof(TItem))
            {
                throw new ArgumentException($"First parameter of delegate method must be of type {typeof(TItem).Name}");
            }

            // The second parameter must be or implement IBatchBackgroundJobInfo and parameters[0]
            // must hold that instance, since it is written to before every job is created. An empty
            // parameters array throws IndexOutOfRangeException here rather than ArgumentException.
            if (methodCall.Method.GetParameters().Length == 1
                || !methodCall.Method.GetParameters()[1].ParameterType
                    .IsAssignableTo(typeof(IBatchBackgroundJobInfo))
                || parameters[0] is not IBatchBackgroundJobInfo batchBackgroundJobInfo)
            {
                throw new ArgumentException(
                    $"Second parameter of delegate method must be of type {nameof(IBatchBackgroundJobInfo)}");
            }

            // Filled by the batch callback and returned as the same list instance, so it holds the
            // child ids once StartNew has run the callback.
            var childJobIds = new List<string>();
            // A null or whitespace description falls back to the delegate's declaring type name,
            // so a method declared on a class ImportJobs names the batch "ImportJobs".
            return (BatchJob.StartNew(batch =>
                {
                    // The batch id is set on the shared info before any child job is created, so
                    // every child's arguments carry it.
                    batchBackgroundJobInfo.SetBatchId(batch.BatchId);

                    foreach (var item in items)
                    {
                        // The same info instance is reused for every item and its ItemId is
                        // overwritten before each Create, so each job is created while the info
                        // holds its own item's value; a null item throws NullReferenceException at
                        // ToString.
                        batchBackgroundJobInfo.AddOrUpdateJobParameter(nameof(BackgroundJobParameterStore.ItemId), item.ToString());
                        // Arguments are the item followed by all parameters: items [7, 8] with
                        // parameters [info, "x"] give jobs called with (7, info, "x") and (8,
                        // info, "x").
                        var jobId = batch.Create(new Job(
                            methodCall.Method.DeclaringType,
                            methodCall.Method,
                            new[] { (object)item, }.Concat(parameters).ToArray()), new EnqueuedState());

                        childJobIds.Add(jobId);
                    }
                }, string.IsNullOrWhiteSpace(description) ? methodCall.Method.DeclaringType?.Name : description),
                childJobIds);
        }

        /// <summary>
        /// Creates a batch holding no jobs directly in the started state and returns its id.
        /// </summary>
        public string CreateEmptyBatch(string batchName)
        {
            return new BatchJobClient().Create(batch => { }, new BatchStartedState(), batchName);
        }

        public string CreateEmptyBatch(string batchId, string batchName)
        {
            var batchJobClient = new BatchJobClient();
            string? nestedBatchId = null;
            // Starts an empty nested batch inside the existing batch; its id can only be read
            // through the closure because Attach returns a bool.
            batchJobClient.Attach(batchId, (batch) => { nestedBatchId = batch.StartNew(nestedBatch => { }, batchName); });
            return nestedBatchId!;
        }

        public bool AttachToBatch(string batchId, Expression<Func<Task>> methodCall)
        {
            // Returns Attach's result; the job is added to the existing batch rather than to a new
            // one.
            return new BatchJobClient().Attach(batchId, batch => { batch.Enqueue(methodCall); });
        }

        public string Schedule(Expression<Func<Task>> methodCall, TimeSpan delay)
        {
            return BackgroundJob.Schedule(methodCall, delay);
        }

        /// <summary>
        /// The queueName overload places the delayed job on that named queue instead of the default
        /// one.
        /// </summary>
        public string Schedule(string queueName, Expression<Func<Task>> methodCall, TimeSpan delay)
        {
            return BackgroundJob.Schedule(queueName, methodCall, delay);
        }

        /// <summary>
        /// Same item-per-job construction as EnqueueBatch, except the new batch waits on
        /// parentBatchId and starts according to batchContinuationOptions.
        /// </summary>
        public (string BatchId, IEnumerable<string> JobIds) ContinueBatchWith<TItem>(
            string parentBatchId,
            BatchContinuationOptions batchContinuationOptions,
            IEnumerable<TItem> items,
            Delegate methodCall,
            string description,
            params object[] parameters)
        {
            if (methodCall.Method.GetParameters().Length == 0
                || methodCall.Method.GetParameters()[0].ParameterType != typeof(TItem))
            {
                throw new ArgumentException($"First parameter of delegate method must be of type {typeof(TItem).Name}");
            }

            // Same rule as EnqueueBatch: the second parameter must accept IBatchBackgroundJobInfo
            // and parameters[0] must be that instance.
            if (methodCall.Method.GetParameters().Length == 1
                || !methodCall.Method.GetParameters()[1].ParameterType
                    .IsAssignableTo(typeof(IBatchBackgroundJobInfo))
                || parameters[0] is not IBatchBackgroundJobInfo batchBackgroundJobInfo)
            {
                throw new ArgumentException(
                    $"Second parameter of delegate method must be of type {nameof(IBatchBackgroundJobInfo)}");
            }

            var childJobIds = new List<string>();
            return (BatchJob.ContinueBatchWith(parentBatchId, (batch) =>
                {
                    batchBackgroundJobInfo.SetBatchId(batch.BatchId);

                    foreach (var item in items)
                    {
                        batchBackgroundJobInfo.AddOrUpdateJobParameter(nameof(BackgroundJobParameterStore.ItemId), item.ToString());
                        var jobId = batch.Create(new Job(
                            methodCall.Method.DeclaringType,
                            methodCall.Method,
                            new[] { (object)item, }.Concat(parameters).ToArray()), new EnqueuedState());

                        childJobIds.Add(jobId);
                    }
                }, string.IsNullOrWhiteSpace(description) ? methodCall.Method.DeclaringType?.Name : description,
                batchContinuationOptions), childJobIds);
        }

        public string ContinueBatchWith(string batchId, Expression<Func<Task>> methodCall)
        {
            // Creates a single job that runs once the batch completes, not a new batch.
            return new BackgroundJobClient().ContinueBatchWith(batchId, methodCall);
        }

        public string ContinueBatchWith(string batchId, Expression<Func<Task>> methodCall, BatchContinuationOptions options)
        {
            return new BackgroundJobClient().ContinueBatchWith(batchId, methodCall, null, options);
        }

        public string ContinueJobWith(string parentId, Expression<Action> methodCall, JobContinuationOptions options)
        {
            // The domain enum is cast to Hangfire's enum by numeric value, so the two enums must
            // keep the same underlying values for each option.
            return BackgroundJob.ContinueJobWith(parentId, methodCall, (global::Hangfire.JobContinuationOptions)options);
        }

        public string ContinueJobWith(string parentId, Expression<Func<Task>> methodCall, JobContinuationOptions options)
        {
            return BackgroundJob.ContinueJobWith(parentId, methodCall, (global::Hangfire.JobContinuationOptions)options);
        }

        public void SetJobParameter(string jobId, string paramName, string value)
        {
            // Writes the value as given through the cached connection, without serializing it
            // first.
            Storage.SetJobParameter(jobId, paramName, value);
        }

        public void AddRecurringJob(string jobId, Expression<Action> methodCall,
            string cronExpression, string? timeZoneId = null)
        {
            // A null, empty or unrecognised id falls back to UTC; TZConvert accepts IANA or
            // Windows ids, so "Europe/Berlin" resolves while "Mars/Base" gives UTC.
            if (string.IsNullOrEmpty(timeZoneId) ||
                !TZConvert.TryGetTimeZoneInfo(timeZoneId, out var timeZone))
            {
                timeZone = TimeZoneInfo.Utc;
            }

            // AddOrUpdate replaces any recurring job already registered under jobId.
            RecurringJob.AddOrUpdate(jobId, methodCall, cronExpression, new RecurringJobOptions
            {
                TimeZone = timeZone
            });
        }

        public Task<BackgroundWorkerStatus> GetWorkerStatus(string jobId, CancellationToken cancellationToken)
        {
            var jobDetails = JobStorage.Current.GetMonitoringApi()?.JobDetails(jobId);
            // Reads the first history entry as the job's current state; a missing job leaves state
            // null.
            var state = jobDetails?.History[0]?.StateName;

            // Queued, scheduled and awaiting jobs all count as in progress, a missing job counts
            // as deleted, and any other state name, such as a custom state, throws
            // ArgumentOutOfRangeException.
            return Task.FromResult(state switch
            {
                "Processing" => BackgroundWorkerStatus.InProgress,
                "Succeeded" => BackgroundWorkerStatus.Successful,
                "Failed" => BackgroundWorkerStatus.Error,
                "Enqueued" or "Scheduled" or "Awaiting" => BackgroundWorkerStatus.InProgress,
                "Deleted" or null => BackgroundWorkerStatus.Deleted,
                _ => throw new ArgumentOutOfRangeException(state)
            });
        }

        public Task<T?> GetWorkerResult<T>(string workerId, CancellationToken cancellationToken)
        {
            // Uses the cached connection; the stored result is JSON and is read back with the
            // shared Hangfire serializer settings.
            var stateData = Storage.GetStateData(workerId);
            if (stateData is not null && stateData.Data.TryGetValue("Result", out var result))
            {
                // Reads the Result entry of the current state; a state without one, such as a job
                // that has not succeeded, gives the default.
                return Task.FromResult(JsonConvert.DeserializeObject<T>(result,
                    HangfireSettings.HangfireSerializerSettings));
            }

            return Task.FromResult(default(T));
        }

        public Task<string?> GetWorkerResult(string workerId, CancellationToken cancellationToken)
        {
            var stateData = Storage.GetStateData(workerId);
            // Returns the stored Result text undeserialized, or null when the job or its entry is
            // missing.
            return Task.FromResult(stateData?.Data.TryGetValue("Result", out var result) == true ? result : null);
        }

        public Task<string?> GetErrorMessage(string workerId, CancellationToken cancellationToken)
        {
            var stateData = Storage.GetStateData(workerId);
            // ExceptionMessage exists only on failed states; other states give null.
            return Task.FromResult(stateData?.Data.TryGetValue("ExceptionMessage", out var message) == true ? message : null);
        }

        public Task<long> DeleteFailedJobs(TimeSpan retentionPeriod, CancellationToken cancellationToken)
        {
            var deletedJobsCount = 0L;
            // Fetches every failed job in one request by asking for the range 0 to int.MaxValue.
            var failedJobs = JobStorage.Current.GetMonitoringApi()?.FailedJobs(0, int.MaxValue);
            if (failedJobs is null || failedJobs.Count == 0)
            {
                return Task.FromResult(deletedJobsCount);
            }

            var backgroundJobClient = new BackgroundJobClient(JobStorage.Current);
            foreach (var item in failedJobs)
            {
                var failedJobDto = item.Value;
                // FailedAt is compared with UtcNow; with a 7-day retention, a job that failed 10
                // days ago is deleted and one that failed 3 days ago is kept, and a null FailedAt
                // is always kept.
                if (failedJobDto is { InFailedState: true }
                    && failedJobDto.FailedAt != null
                    && failedJobDto.FailedAt < DateTime.UtcNow.Add(-retentionPeriod))
                {
                    backgroundJobClient.Delete(item.Key);
                    deletedJobsCount++;
                }
            }

            _logger.Debug("Deleted {Count} failed jobs", deletedJobsCount);
            return Task.FromResult(deletedJobsCount);
        }

        public Task<long> DeleteRemovedRecurringJobs(List<Guid> existingJobIds, CancellationToken cancellationToken)
        {
            var removedJobsCount = 0L;
            // Opens a fresh connection, separate from the cached Storage connection, and disposes it
            // on return.
            using var connection = JobStorage.Current.GetConnection();
            // Every recurring job id must parse as a Guid; Guid.Parse throws FormatException on
            // any other id, and that exception escapes the method.
            var recurringJobs = connection.GetRecurringJobs();
            if (recurringJobs is null || recurringJobs.Count == 0)
            {
                return Task.FromResult(0L);
            }

            var recurringJobManager = new RecurringJobManager(JobStorage.Current);
            foreach (var job in recurringJobs)
            {
                // Each recurring job whose id is absent from existingJobIds is removed and
                // counted.
                if (!existingJobIds.Contains(Guid.Parse(job.Id)))
                {
                    recurringJobManager.RemoveIfExists(job.Id);
                    removedJobsCount++;
                }
            }

            return Task.FromResult(removedJobsCount);
        }

        public async Task<string?> GetScheduledJobIdFromCustomJobId(string customJobId, CancellationToken cancellationToken)
        {
            // Looks up by the CustomJobId parameter key.
            return await GetScheduledJobIdFromCustomIdAndKey(customJobId, nameof(BackgroundJobParameterStore.CustomJobId), cancellationToken);
        }

        /// <summary>
        /// Scans scheduled jobs page by page and returns the first job whose parameter under
        /// customJobIdKey matches customJobId, or null when none does.
        /// </summary>
        public async Task<string?> GetScheduledJobIdFromCustomIdAndKey(string customJobId, string customJobIdKey, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            using var readOnlyConnection = JobStorage.Current.GetReadOnlyConnection();
            // An empty scheduled set returns null before any page is fetched.
            if (monitoringApi.ScheduledCount() == 0)
            {
                return null;
            }

            // Pages of 20 cover ranges 0–19, 20–39 and so on, and the loop ends at the first empty
            // page.
            var pageSize = 20;
            var from = 0;
            while (true)
            {
                var scheduledJobs = monitoringApi.ScheduledJobs(from, pageSize);
                if (scheduledJobs.Count == 0)
                {
                    break;
                }

                foreach (var scheduledJobItem in scheduledJobs)
                {
                    var customJobIdParam = readOnlyConnection.GetJobParameter(scheduledJobItem.Key, customJobIdKey);
                    // Surrounding quotes are trimmed, so a parameter stored as the JSON string
                    // "\"abc\"" matches customJobId abc.
                    if (customJobIdParam?.Trim('"') == customJobId)
                    {
                        return scheduledJobItem.Key;
                    }
                }

                from += pageSize;
            }

            return null;
        }

        public async Task<bool> RequeueScheduledJob(string jobId, CancellationToken cancellationToken)
        {
            // Both RequeueScheduledJob overloads run synchronously; the completed await only gives
            // them an async signature.
            await Task.CompletedTask;
            // A null delay requeues the job now instead of rescheduling it.
            return RequeueScheduledJob(jobId, null);
        }

        public async Task<bool> RequeueScheduledJob(string jobId, TimeSpan delay, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return RequeueScheduledJob(jobId, delay);
        }

        public async Task<bool> DeleteScheduledJob(string jobId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Deletes only while the job is still Scheduled and returns false if it has moved to
            // another state.
            return BackgroundJob.Delete(jobId, ScheduledState.StateName);
        }

        public async Task<bool> DeleteJob(string jobId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return BackgroundJob.Delete(jobId);
        }

        public async Task<bool> CancelBatchJob(string batchId)
        {
            await Task.CompletedTask;
            return BatchJob.Cancel(batchId);
        }

        public void AddOrUpdateSemaphore(string semaphoreId, int maxCount, string? description = null)
        {
            // The semaphore caps how many jobs using semaphoreId run at once at maxCount; an
            // existing semaphore with that id is updated.
            var throttlingManager = new global::Hangfire.Throttling.ThrottlingManager();
            var semaphoreOptions = new global::Hangfire.Throttling.SemaphoreOptions(maxCount, description);
            throttlingManager.AddOrUpdateSemaphore(semaphoreId, semaphoreOptions);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the cached connection is disposed here; every other connection is scoped to
                // its own method.
                _storage?.Dispose();
            }
        }

        /// <summary>
        /// Returns true when the job is queued or moved toward execution, and false for a missing
        /// job or any state other than Enqueued or Scheduled.
        /// </summary>
        private static bool RequeueScheduledJob(string jobId, TimeSpan? delay)
        {
            using var connection = JobStorage.Current.GetReadOnlyConnection();
            var stateData = connection.GetStateData(jobId);
            if (stateData is null)
            {
                return false;
            }

            // An already enqueued job counts as success and is left untouched.
            if (stateData.Name == EnqueuedState.StateName)
            {
                return true;
            }

            if (stateData.Name == ScheduledState.StateName)
            {
                // A delay reschedules the job that far from now; without one it is put back on its
                // queue at once.
                return delay.HasValue ? BackgroundJob.Reschedule(jobId, delay.Value) : BackgroundJob.Requeue(jobId);
            }

            return false;
        }
    }
}
