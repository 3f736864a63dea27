/*
 * Picks the Hangfire filters for each job: a queue, an automatic-retry policy and, when asked for,
 * a lock keyed by the job id. Settings come from the first IBackgroundJobInfo argument if there is
 * one, and otherwise from the BackgroundWorkerOptionsAttribute on the job method. A retry delay
 * that neither source supplies falls back to JobRetryService.DelayInSecondsByAttemptFunc.
 */
using System.Reflection;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Services;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;

public class HangfireJobFilterProvider : IJobFilterProvider
{
    public IEnumerable<JobFilter> GetFilters(Job job)
    {
        // Because this is an iterator, a null job gives an empty sequence.
        if (job == null) yield break;

        Guid? jobId = null;
        Func<long, int> delayInSecondsByAttemptFunc = null;
        var attemptsExceededAction = AttemptsExceededAction.Fail;

        string queueName;
        int retryAttempts;
        var disallowConcurrentExecution = false;

        var backgroundJob = job.Args.FirstOrDefault(a => a is IBackgroundJobInfo) as IBackgroundJobInfo;
        if (backgroundJob is not null)
        {
            queueName = backgroundJob.GetQueueName();
            retryAttempts = backgroundJob.GetRetryAttempts();
            disallowConcurrentExecution = backgroundJob.GetDisallowConcurrentExecution();
            jobId = backgroundJob.GetJobId();
            // The delay comes as an expression and is compiled on every GetFilters call. A null
            // expression leaves the function null for the fallback below.
            delayInSecondsByAttemptFunc = backgroundJob.GetDelayInSecondsByAttempt()?.Compile();
            attemptsExceededAction = backgroundJob.GetRetryAttemptExceededAction().ToAttemptsExceededAction();
        }
        else
        {
            // A method without the attribute gets a default-constructed one, so that attribute's
            // defaults apply.
            var backgroundWorkerAttribute = job.Method.GetCustomAttribute<BackgroundWorkerOptionsAttribute>() ?? new BackgroundWorkerOptionsAttribute();
            queueName = backgroundWorkerAttribute.QueueName;
            retryAttempts = backgroundWorkerAttribute.RetryAttempts;
            disallowConcurrentExecution = backgroundWorkerAttribute.DisallowConcurrentExecution;
            
            // The id is taken only from the first argument's text. A Guid, or a string in Guid
            // form, parses; any other first argument, or no argument, leaves jobId null.
            if (Guid.TryParse(job.Args.FirstOrDefault()?.ToString() ?? string.Empty, out var id))
            {
                jobId = id;
            }
        }
        
        if (delayInSecondsByAttemptFunc == null)
        {
            delayInSecondsByAttemptFunc = JobRetryService.DelayInSecondsByAttemptFunc;
        }

        // Filter
        yield return new JobFilter(
            new QueueAttribute(queueName),
            JobFilterScope.Method,
            null);

        yield return new JobFilter(
            new AutomaticRetryAttribute
            {
                Attempts = retryAttempts,
                DelayInSecondsByAttemptFunc = delayInSecondsByAttemptFunc,
                OnAttemptsExceeded = attemptsExceededAction,
                LogEvents = false
            },
            JobFilterScope.Method,
            null);

        // The exception below is raised lazily, while the caller enumerates, after the queue and
        // retry filters have already been yielded.
        if (disallowConcurrentExecution)
        {
            if (jobId == null)
            {
                throw new ArgumentException("Invalid job id. A job id is required to DisallowConcurrentExecution");
            }

            // The zero-second timeout means a run does not wait for a lock that is already held
            // under the same id.
            yield return new JobFilter(
                new DisableConcurrentExecutionAttribute(jobId.ToString(), 0),
                JobFilterScope.Method,
                null);
        }
    }
}
