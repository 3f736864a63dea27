using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Weltetor.Wildcat.BackgroundWorker.Models;

/// <summary>
/// Adds no state of its own; it differs from the base type only by its type.
/// </summary>
public class ChildBackgroundJobInfo : SimpleBackgroundJobInfo
{
    /// <summary>
    /// Marks this constructor for Newtonsoft.Json so a deserialized child info keeps its JobId.
    /// </summary>
    [JsonConstructor]
    public ChildBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId, List<KeyValuePair<string, string>> jobParameters = null) 
        : base(queueName, jobId, retryAttempts, correlationId, jobParameters)
    {
    }

    public ChildBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId, List<KeyValuePair<string, string>> jobParameters = null)
        : base(queueName, retryAttempts, correlationId, jobParameters)
    {
    }
}
