// Stand-in for the commercial Hangfire.Throttling package, which no registry serves: the members
// that the library calls, written from those callers. Semaphore limits and the jobs that hold a
// slot live in the job storage (hash throttling:semaphore:{id}, set throttling:{kind}:{id}:holders)
// and change only under a distributed lock, so the limits hold across workers and servers.
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Throttling;

public enum ThrottlingAction
{
    RetryJob,
    Delete,
    Fail
}

public class SemaphoreOptions
{
    public SemaphoreOptions(int maxCount, string? description = null)
    {
        MaxCount = maxCount;
        Description = description;
    }

    public int MaxCount { get; }

    public string? Description { get; }
}

public class ThrottlingManager
{
    private readonly JobStorage _storage;

    public ThrottlingManager() : this(JobStorage.Current)
    {
    }

    public ThrottlingManager(JobStorage storage)
    {
        _storage = storage;
    }

    public void AddOrUpdateSemaphore(string id, SemaphoreOptions options)
    {
        using var connection = _storage.GetConnection();
        connection.SetRangeInHash(SemaphoreAttribute.OptionsKey(id), new Dictionary<string, string>
        {
            ["MaxCount"] = options.MaxCount.ToString(),
            ["Description"] = options.Description ?? string.Empty
        });
    }
}

/// <summary>
/// What happens to a throttled job that finds no free slot, and after how many seconds it is tried
/// again.
/// </summary>
public class ThrottlingAttribute : JobFilterAttribute
{
    public ThrottlingAttribute(ThrottlingAction action, int retryDelaySeconds)
    {
        Action = action;
        RetryDelaySeconds = retryDelaySeconds;
    }

    public ThrottlingAction Action { get; }

    public int RetryDelaySeconds { get; }
}

/// <summary>
/// Lets a job start processing only while a slot is free; the slot is released when the job
/// leaves processing.
/// </summary>
public abstract class ThrottlerAttribute : JobFilterAttribute, IElectStateFilter, IApplyStateFilter
{
    protected ThrottlerAttribute(string id)
    {
        Id = id;
    }

    public string Id { get; }

    protected abstract string HoldersKey { get; }

    /// <summary>
    /// Null when the limit is not known.
    /// </summary>
    protected abstract int? GetLimit(IStorageConnection connection);

    public void OnStateElection(ElectStateContext context)
    {
        if (context.CandidateState is not ProcessingState) return;

        var jobId = context.BackgroundJob.Id;
        using (context.Connection.AcquireDistributedLock(HoldersKey + ":lock", TimeSpan.FromMinutes(1)))
        {
            var holders = context.Connection.GetAllItemsFromSet(HoldersKey);
            if (holders.Contains(jobId)) return;

            var limit = GetLimit(context.Connection);
            if (limit is null)
            {
                context.CandidateState = new FailedState(new InvalidOperationException($"Throttler '{Id}' does not exist."));
                return;
            }

            if (holders.Count < limit)
            {
                using var transaction = context.Connection.CreateWriteTransaction();
                transaction.AddToSet(HoldersKey, jobId);
                transaction.Commit();
                return;
            }
        }

        var throttling = JobFilterProviders.Providers.GetFilters(context.BackgroundJob.Job)
            .Select(f => f.Instance).OfType<ThrottlingAttribute>().FirstOrDefault();
        var reason = $"Throttler '{Id}' has no free slot";
        var delay = TimeSpan.FromSeconds(Math.Max(throttling?.RetryDelaySeconds ?? 0, ThrottlingSettings.MinimumDelay.TotalSeconds));
        context.CandidateState = (throttling?.Action ?? ThrottlingSettings.DefaultAction) switch
        {
            ThrottlingAction.Delete => new DeletedState { Reason = reason },
            ThrottlingAction.Fail => new FailedState(new InvalidOperationException(reason)),
            _ => new ScheduledState(delay) { Reason = reason }
        };
    }

    /// <summary>
    /// Any state but processing gives the slot back, however the job left processing.
    /// </summary>
    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        if (context.NewState.Name != ProcessingState.StateName)
        {
            transaction.RemoveFromSet(HoldersKey, context.BackgroundJob.Id);
        }
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}

public class SemaphoreAttribute : ThrottlerAttribute
{
    public SemaphoreAttribute(string id) : base(id)
    {
    }

    internal static string OptionsKey(string id) => "throttling:semaphore:" + id;

    protected override string HoldersKey => OptionsKey(Id) + ":holders";

    protected override int? GetLimit(IStorageConnection connection) =>
        int.TryParse(connection.GetAllEntriesFromHash(OptionsKey(Id))?.GetValueOrDefault("MaxCount"), out var maxCount) ? maxCount : null;
}

public class MutexAttribute : ThrottlerAttribute
{
    public MutexAttribute(string id) : base(id)
    {
    }

    protected override string HoldersKey => "throttling:mutex:" + Id + ":holders";

    protected override int? GetLimit(IStorageConnection connection) => 1;
}

internal static class ThrottlingSettings
{
    public static ThrottlingAction DefaultAction { get; set; } = ThrottlingAction.RetryJob;

    public static TimeSpan MinimumDelay { get; set; } = TimeSpan.Zero;
}

public static class ThrottlingGlobalConfigurationExtensions
{
    /// <summary>
    /// Adds the filter provider that names each job's throttlers; a job that finds no slot is
    /// handled by its ThrottlingAttribute, else by defaultAction, and never retried sooner than
    /// minimumDelay.
    /// </summary>
    public static IGlobalConfiguration UseThrottling(this IGlobalConfiguration configuration,
        IJobFilterProvider filterProvider, ThrottlingAction defaultAction, TimeSpan minimumDelay)
    {
        ThrottlingSettings.DefaultAction = defaultAction;
        ThrottlingSettings.MinimumDelay = minimumDelay;
        if (!JobFilterProviders.Providers.Any(p => p.GetType() == filterProvider.GetType()))
        {
            JobFilterProviders.Providers.Add(filterProvider);
        }

        return configuration;
    }
}
