/*
 * Supplies Hangfire.Throttling filters per job from its first argument implementing
 * IThrottledBackgroundJobInfo, so limits are chosen per job instance rather than by attributes on
 * the method. A non-empty semaphore id adds a SemaphoreAttribute and a non-empty mutex id a
 * MutexAttribute; if either is present a ThrottlingAttribute with the configured action and retry
 * delay follows. Jobs with neither id, or without such an argument, get no filters.
 */
using System.Collections.Generic;
using System.Linq;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Hangfire.Common;
using Hangfire.Throttling;

using MutexAttribute = Hangfire.Throttling.MutexAttribute;
using SemaphoreAttribute = Hangfire.Throttling.SemaphoreAttribute;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;

public class HangfireThrottledJobFilterProvider : IJobFilterProvider
{
    public IEnumerable<JobFilter> GetFilters(Job job)
    {
        if (job is null)
        {
            yield break;
        }

        // Only the first argument implementing IThrottledBackgroundJobInfo is used.
        if (job.Args.FirstOrDefault(a => a is IThrottledBackgroundJobInfo) is IThrottledBackgroundJobInfo backgroundJobInfo)
        {
            if (string.IsNullOrEmpty(backgroundJobInfo.GetSemaphoreId()) &&
                string.IsNullOrEmpty(backgroundJobInfo.GetMutexId()))
            {
                yield break;
            }

            if (!string.IsNullOrEmpty(backgroundJobInfo.GetSemaphoreId()))
            {
                yield return new JobFilter(new SemaphoreAttribute(backgroundJobInfo.GetSemaphoreId()), JobFilterScope.Method, null);
            }

            if (!string.IsNullOrEmpty(backgroundJobInfo.GetMutexId()))
            {
                yield return new JobFilter(new MutexAttribute(backgroundJobInfo.GetMutexId()), JobFilterScope.Method, null);
            }

            var throttlingLimitExceededAction = backgroundJobInfo.GetThrottlingLimitExceededAction().ToThrottlingAction();
            var throttlingLimitExceededRetryDelay = backgroundJobInfo.GetThrottlingLimitExceededRetryDelay();
            // The retry delay is passed in whole seconds, and the int cast truncates TotalSeconds,
            // e.g. 90.7 seconds becomes 90 and a 500 ms delay becomes 0.
            yield return new JobFilter(
                new ThrottlingAttribute(throttlingLimitExceededAction, (int)throttlingLimitExceededRetryDelay.TotalSeconds),
                JobFilterScope.Method,
                null);
        }
    }
}
