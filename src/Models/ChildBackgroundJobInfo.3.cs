using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

public class ChildBackgroundJobInfo : SimpleBackgroundJobInfo
{
    /// <summary>
    /// Json.NET rebuilds instances through this constructor, so a stored job id survives
    /// deserialization.
    /// </summary>
    [JsonConstructor]
    public ChildBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>> jobParameters = null) : base(queueName, jobId, retryAttempts, correlationId,
        jobParameters)
    {
    }

    /// <summary>
    /// Used when creating a new child job, so JobId stays null until one is assigned.
    /// </summary>
    public ChildBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId,
        List<KeyValuePair<string, string>> jobParameters = null) : base(queueName, retryAttempts, correlationId,
        jobParameters)
    {
    }
}
