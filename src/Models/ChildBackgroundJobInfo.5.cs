namespace Weltetor.Wildcat.BackgroundWorker.Models;

using Newtonsoft.Json;

public class ChildBackgroundJobInfo : SimpleBackgroundJobInfo
{
    /// <summary>
    /// Json picks this overload so a serialized child job keeps its JobId.
    /// </summary>
    [JsonConstructor]
    public ChildBackgroundJobInfo(string queueName, Guid? jobId, int retryAttempts, Guid correlationId) :
        base(queueName, jobId, retryAttempts, correlationId)
    {
    }
    
    /// <summary>
    /// JobId stays null here.
    /// </summary>
    public ChildBackgroundJobInfo(string queueName, int retryAttempts, Guid correlationId) :
        base(queueName, retryAttempts, correlationId)
    {
    }
}
