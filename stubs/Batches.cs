// Stand-in for the batches of the commercial Hangfire.Pro package, which no registry serves: the
// members that the library calls, written from those callers. Batch records live in the job
// storage (hash batch:{id}, sets batch:{id}:jobs, :batches and :continuations), so a batch made by
// one process is seen by the server in another. Jobs of a batch, and continuations, wait in the
// BatchAwaiting state until they may start; a filter installed by UseBatches finishes a batch
// once all its jobs and nested batches have finished.
using System.Linq.Expressions;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// The state of a batch whose jobs start as soon as it is created.
    /// </summary>
    public class BatchStartedState
    {
    }
}

namespace Hangfire
{
    public enum BatchContinuationOptions
    {
        OnAnyFinishedState = 0,
        OnlyOnSucceededState = 1
    }

    /// <summary>
    /// A batch that jobs and nested batches are added to.
    /// </summary>
    public interface IBatchAction
    {
        string BatchId { get; }

        string Create(Job job, IState state);

        string Enqueue(Expression<Func<Task>> methodCall);

        string StartNew(Action<IBatchAction> createAction, string? description = null);
    }

    public static class BatchJob
    {
        public static string StartNew(Action<IBatchAction> createAction, string? description = null) =>
            new BatchJobClient().Create(createAction, new BatchStartedState(), description);

        /// <summary>
        /// A batch whose jobs are enqueued once the parent batch has finished.
        /// </summary>
        public static string ContinueBatchWith(string parentBatchId, Action<IBatchAction> createAction,
            string? description = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState) =>
            BatchStore.CreateBatch(JobStorage.Current, createAction, description, null, parentBatchId, options);

        /// <summary>
        /// Deletes the batch's unfinished jobs and its waiting continuations; false when there is
        /// no such batch.
        /// </summary>
        public static bool Cancel(string batchId) => BatchStore.Cancel(JobStorage.Current, batchId);
    }

    public class BatchJobClient
    {
        private readonly JobStorage _storage;

        public BatchJobClient() : this(JobStorage.Current)
        {
        }

        public BatchJobClient(JobStorage storage)
        {
            _storage = storage;
        }

        /// <summary>
        /// The initialState argument is not read, so every batch created here starts at once,
        /// whereas the Hangfire.Pro client creates the batch in the state it is given.
        /// </summary>
        public string Create(Action<IBatchAction> createAction, BatchStartedState initialState, string? description = null) =>
            BatchStore.CreateBatch(_storage, createAction, description, null, null, default);

        /// <summary>
        /// Runs the action against an existing batch; false when there is no such batch.
        /// </summary>
        public bool Attach(string batchId, Action<IBatchAction> attachAction)
        {
            using (var connection = _storage.GetConnection())
            {
                if (connection.GetAllEntriesFromHash(BatchStore.Key(batchId)) is null) return false;
            }

            BatchStore.Run(_storage, batchId, attachAction);
            return true;
        }
    }

    public static class BatchBackgroundJobClientExtensions
    {
        /// <summary>
        /// One job that waits until the batch has finished, then moves to nextState (enqueued by
        /// default), or is deleted when the options are not met.
        /// </summary>
        public static string ContinueBatchWith(this IBackgroundJobClient client, string batchId,
            Expression<Func<Task>> methodCall, IState? nextState = null,
            BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            var storage = JobStorage.Current;
            var jobId = client.Create(Job.FromExpression(methodCall), new BatchAwaitingState());
            using (var connection = storage.GetConnection())
            {
                connection.SetJobParameter(jobId, BatchStore.NextStateParameter,
                    SerializationHelper.Serialize(nextState ?? new EnqueuedState(), SerializationOption.TypedInternal));
                connection.SetJobParameter(jobId, BatchStore.OptionsParameter, options.ToString());
            }

            BatchStore.AddContinuation(storage, batchId, "job:" + jobId);
            return jobId;
        }
    }

    public static class BatchGlobalConfigurationExtensions
    {
        /// <summary>
        /// Installs the filter that finishes batches; a finished batch's records expire after
        /// expiration where the storage allows it.
        /// </summary>
        public static IGlobalConfiguration UseBatches(this IGlobalConfiguration configuration, TimeSpan expiration)
        {
            BatchStore.Expiration = expiration;
            if (!GlobalJobFilters.Filters.Any(f => f.Instance is BatchStateFilter))
            {
                GlobalJobFilters.Filters.Add(new BatchStateFilter());
            }

            return configuration;
        }
    }

    /// <summary>
    /// The state of a job that waits for its batch to start or for the batch it continues.
    /// </summary>
    public class BatchAwaitingState : IState
    {
        public const string StateName = "BatchAwaiting";

        public string Name => StateName;

        public string Reason => "Waiting for the batch";

        public bool IsFinal => false;

        public bool IgnoreJobLoadException => false;

        public Dictionary<string, string> SerializeData() => new();
    }

    internal class BatchStateFilter : IApplyStateFilter
    {
        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            if (!context.NewState.IsFinal) return;

            var batchId = context.Connection.GetJobParameter(context.BackgroundJob.Id, BatchStore.BatchIdParameter);
            if (batchId is null) return;

            // The new state is stored only when the state change commits, after this filter: the
            // batch is checked once storage shows it.
            var storage = context.Storage;
            var jobId = context.BackgroundJob.Id;
            var stateName = context.NewState.Name;
            Task.Run(async () =>
            {
                for (var i = 0; i < 600; i++)
                {
                    using (var connection = storage.GetConnection())
                    {
                        if (connection.GetStateData(jobId)?.Name == stateName) break;
                    }

                    await Task.Delay(50);
                }

                BatchStore.TryFinish(storage, batchId);
            });
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
    }

    internal class BatchAction : IBatchAction
    {
        private readonly JobStorage _storage;

        public BatchAction(JobStorage storage, string batchId)
        {
            _storage = storage;
            BatchId = batchId;
        }

        public string BatchId { get; }

        public string Create(Job job, IState state)
        {
            var jobId = new BackgroundJobClient(_storage).Create(job, new BatchAwaitingState());
            using var connection = _storage.GetConnection();
            connection.SetJobParameter(jobId, BatchStore.BatchIdParameter, BatchId);
            connection.SetJobParameter(jobId, BatchStore.NextStateParameter,
                SerializationHelper.Serialize(state, SerializationOption.TypedInternal));
            using var transaction = connection.CreateWriteTransaction();
            transaction.AddToSet(BatchStore.Key(BatchId) + ":jobs", jobId);
            transaction.Commit();
            return jobId;
        }

        public string Enqueue(Expression<Func<Task>> methodCall) => Create(Job.FromExpression(methodCall), new EnqueuedState());

        public string StartNew(Action<IBatchAction> createAction, string? description = null) =>
            BatchStore.CreateBatch(_storage, createAction, description, BatchId, null, default);
    }

    internal static class BatchStore
    {
        public const string BatchIdParameter = "BatchMember";
        public const string NextStateParameter = "BatchNextState";
        public const string OptionsParameter = "BatchContinuationOptions";
        private const string Succeeded = "Succeeded";
        private const string Completed = "Completed";
        private const string Started = "Started";
        private const string Awaiting = "Awaiting";

        public static TimeSpan Expiration { get; set; } = TimeSpan.FromDays(7);

        public static string Key(string batchId) => "batch:" + batchId;

        public static string? Field(IStorageConnection connection, string key, string field) =>
            connection.GetAllEntriesFromHash(key)?.GetValueOrDefault(field);

        public static string CreateBatch(JobStorage storage, Action<IBatchAction> createAction, string? description,
            string? parentBatchId, string? awaitedBatchId, BatchContinuationOptions options)
        {
            var batchId = Guid.NewGuid().ToString();
            using (var connection = storage.GetConnection())
            {
                var parentState = parentBatchId is null ? null : BatchStore.Field(connection, Key(parentBatchId), "State");
                using var transaction = connection.CreateWriteTransaction();
                transaction.SetRangeInHash(Key(batchId), new Dictionary<string, string>
                {
                    ["Description"] = description ?? string.Empty,
                    ["CreatedAt"] = JobHelper.SerializeDateTime(DateTime.UtcNow),
                    ["State"] = awaitedBatchId is not null || parentState == Awaiting ? Awaiting : Started,
                    ["Parent"] = parentBatchId ?? string.Empty,
                    ["Options"] = options.ToString()
                });
                if (parentBatchId is not null) transaction.AddToSet(Key(parentBatchId) + ":batches", batchId);
                transaction.Commit();
            }

            Run(storage, batchId, createAction);
            if (awaitedBatchId is not null) AddContinuation(storage, awaitedBatchId, "batch:" + batchId);
            return batchId;
        }

        /// <summary>
        /// Runs the action against the batch, then starts the jobs it made unless the batch still
        /// waits for another.
        /// </summary>
        public static void Run(JobStorage storage, string batchId, Action<IBatchAction> action)
        {
            SetOpen(storage, batchId, true);
            try
            {
                action(new BatchAction(storage, batchId));
            }
            finally
            {
                SetOpen(storage, batchId, false);
            }

            using (var connection = storage.GetConnection())
            {
                if (BatchStore.Field(connection, Key(batchId), "State") == Awaiting) return;
            }

            Start(storage, batchId);
            TryFinish(storage, batchId);
        }

        private static void SetOpen(JobStorage storage, string batchId, bool open)
        {
            using var connection = storage.GetConnection();
            using var transaction = connection.CreateWriteTransaction();
            transaction.SetRangeInHash(Key(batchId), new Dictionary<string, string> { ["Open"] = open ? "1" : "0" });
            transaction.Commit();
        }

        /// <summary>
        /// Moves the batch's waiting jobs, and those of its waiting nested batches, to their next
        /// state.
        /// </summary>
        private static void Start(JobStorage storage, string batchId)
        {
            List<string> jobIds, nestedBatchIds;
            using (var connection = storage.GetConnection())
            {
                using (var transaction = connection.CreateWriteTransaction())
                {
                    transaction.SetRangeInHash(Key(batchId), new Dictionary<string, string> { ["State"] = Started });
                    transaction.Commit();
                }

                jobIds = connection.GetAllItemsFromSet(Key(batchId) + ":jobs").ToList();
                nestedBatchIds = connection.GetAllItemsFromSet(Key(batchId) + ":batches")
                    .Where(id => BatchStore.Field(connection, Key(id), "State") == Awaiting).ToList();
            }

            foreach (var jobId in jobIds)
            {
                StartJob(storage, jobId);
            }

            foreach (var nestedBatchId in nestedBatchIds)
            {
                Start(storage, nestedBatchId);
            }
        }

        private static void StartJob(JobStorage storage, string jobId)
        {
            string? nextState;
            using (var connection = storage.GetConnection())
            {
                nextState = connection.GetJobParameter(jobId, NextStateParameter);
            }

            var state = nextState is null
                ? new EnqueuedState()
                : SerializationHelper.Deserialize<IState>(nextState, SerializationOption.TypedInternal);
            new BackgroundJobClient(storage).ChangeState(jobId, state, BatchAwaitingState.StateName);
        }

        /// <summary>
        /// Adds a waiting job ("job:id") or batch ("batch:id") to the batch's continuations, or
        /// releases it at once when the batch has already finished.
        /// </summary>
        public static void AddContinuation(JobStorage storage, string batchId, string continuation)
        {
            string? state;
            using (var connection = storage.GetConnection())
            using (connection.AcquireDistributedLock(Key(batchId) + ":lock", TimeSpan.FromMinutes(1)))
            {
                state = BatchStore.Field(connection, Key(batchId), "State");
                if (state is not (Succeeded or Completed))
                {
                    using var transaction = connection.CreateWriteTransaction();
                    transaction.AddToSet(Key(batchId) + ":continuations", continuation);
                    transaction.Commit();
                    return;
                }
            }

            Release(storage, continuation, state == Succeeded);
        }

        /// <summary>
        /// Finishes the batch when it is closed, has members and all of them have finished; then
        /// releases its continuations and checks its parent.
        /// </summary>
        public static void TryFinish(JobStorage storage, string batchId)
        {
            bool succeeded;
            List<string> continuations;
            string? parent;
            using (var connection = storage.GetConnection())
            using (connection.AcquireDistributedLock(Key(batchId) + ":lock", TimeSpan.FromMinutes(1)))
            {
                var batch = connection.GetAllEntriesFromHash(Key(batchId));
                if (batch is null || batch.GetValueOrDefault("Open") == "1" ||
                    batch.GetValueOrDefault("State") is not Started)
                {
                    return;
                }

                var jobIds = connection.GetAllItemsFromSet(Key(batchId) + ":jobs");
                var nestedBatchIds = connection.GetAllItemsFromSet(Key(batchId) + ":batches");
                if (jobIds.Count + nestedBatchIds.Count == 0) return;

                succeeded = true;
                foreach (var jobId in jobIds)
                {
                    var jobState = connection.GetStateData(jobId)?.Name;
                    if (jobState is not ("Succeeded" or "Deleted")) return;
                    succeeded &= jobState == "Succeeded";
                }

                foreach (var nestedBatchId in nestedBatchIds)
                {
                    var nestedState = BatchStore.Field(connection, Key(nestedBatchId), "State");
                    if (nestedState is not (Succeeded or Completed)) return;
                    succeeded &= nestedState == Succeeded;
                }

                continuations = connection.GetAllItemsFromSet(Key(batchId) + ":continuations").ToList();
                parent = batch.GetValueOrDefault("Parent");
                using var transaction = connection.CreateWriteTransaction();
                transaction.SetRangeInHash(Key(batchId), new Dictionary<string, string>
                {
                    ["State"] = succeeded ? Succeeded : Completed,
                    ["FinishedAt"] = JobHelper.SerializeDateTime(DateTime.UtcNow)
                });
                if (transaction is JobStorageTransaction expiring)
                {
                    expiring.ExpireHash(Key(batchId), Expiration);
                    foreach (var set in new[] { ":jobs", ":batches", ":continuations" })
                    {
                        expiring.ExpireSet(Key(batchId) + set, Expiration);
                    }
                }

                transaction.Commit();
            }

            foreach (var continuation in continuations)
            {
                Release(storage, continuation, succeeded);
            }

            if (!string.IsNullOrEmpty(parent)) TryFinish(storage, parent);
        }

        /// <summary>
        /// Starts a continuation whose options are met by how the batch finished, else deletes it.
        /// </summary>
        private static void Release(JobStorage storage, string continuation, bool batchSucceeded)
        {
            var id = continuation.Substring(continuation.IndexOf(':') + 1);
            string? options;
            using (var connection = storage.GetConnection())
            {
                options = continuation.StartsWith("job:")
                    ? connection.GetJobParameter(id, OptionsParameter)
                    : BatchStore.Field(connection, Key(id), "Options");
            }

            var start = batchSucceeded || options == nameof(BatchContinuationOptions.OnAnyFinishedState);
            if (continuation.StartsWith("job:"))
            {
                if (start) StartJob(storage, id);
                else new BackgroundJobClient(storage).ChangeState(id, new DeletedState(), BatchAwaitingState.StateName);
            }
            else if (start)
            {
                Start(storage, id);
                TryFinish(storage, id);
            }
            else
            {
                Cancel(storage, id);
            }
        }

        public static bool Cancel(JobStorage storage, string batchId)
        {
            List<string> jobIds, nestedBatchIds, continuations;
            using (var connection = storage.GetConnection())
            {
                if (connection.GetAllEntriesFromHash(Key(batchId)) is null) return false;

                continuations = connection.GetAllItemsFromSet(Key(batchId) + ":continuations").ToList();
                nestedBatchIds = connection.GetAllItemsFromSet(Key(batchId) + ":batches").ToList();
                jobIds = connection.GetAllItemsFromSet(Key(batchId) + ":jobs")
                    .Where(id => connection.GetStateData(id)?.Name is not ("Succeeded" or "Deleted"))
                    .ToList();
            }

            var client = new BackgroundJobClient(storage);
            foreach (var continuation in continuations)
            {
                var id = continuation.Substring(continuation.IndexOf(':') + 1);
                if (continuation.StartsWith("job:")) client.ChangeState(id, new DeletedState(), BatchAwaitingState.StateName);
                else Cancel(storage, id);
            }

            foreach (var nestedBatchId in nestedBatchIds)
            {
                Cancel(storage, nestedBatchId);
            }

            foreach (var jobId in jobIds)
            {
                client.Delete(jobId);
            }

            return true;
        }
    }
}
