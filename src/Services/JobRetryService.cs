using Hangfire.Common;
using Hangfire.States;
using Hangfire;
using Hangfire.Server;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using System;
using Hangfire.Throttling;

namespace Weltetor.Wildcat.BackgroundWorker.Services
{
    public static class JobRetryService
    {
        /// <summary>
        /// Function that returns the delay in seconds for the next retry attempt,
        /// growing quadratically with the attempt number (clamped between 13 and 200),
        /// with the delay capped at 1 hour
        /// </summary>
        public static Func<long, int> DelayInSecondsByAttemptFunc => (attempt) =>
        {
            // Attempts below 13 count as 13 and above 200 as 200, so the delay starts at 60
            // seconds.
            long clampedAttempt = Math.Clamp(attempt, 13, 200);

            // For example, attempt 13 gives 13*14/3 = 60, and attempt 200 gives 13400, which is
            // capped to 3600.
            return (int)Math.Clamp(clampedAttempt * (clampedAttempt + 1) / 3, 1, 3600);
        };
    }
}
