namespace Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;

/// <summary>
/// Queue, retries and concurrency of a job method. A job without the attribute gets the
/// parameterless defaults. A long-running job is not run twice at the same time.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class BackgroundWorkerOptionsAttribute : Attribute
{
    public BackgroundWorkerOptionsAttribute(string queue = "default", int retryAttempts = 10, bool isLongRunning = false)
    {
        QueueName = queue;
        RetryAttempts = retryAttempts;
        DisallowConcurrentExecution = isLongRunning;
    }

    public string QueueName { get; }

    public int RetryAttempts { get; }

    public bool DisallowConcurrentExecution { get; }
}

/// <summary>
/// Leaves a property out of stored job arguments.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class BackgroundWorkerJsonIgnoreAttribute : Attribute
{
}
