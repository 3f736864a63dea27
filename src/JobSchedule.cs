/*
 * Immutable description of one recurring job: the job type to resolve, its cron expression, and a
 * time zone id that defaults to Europe/Stockholm.
 */
using System;

namespace Weltetor.Wildcat.BackgroundWorker
{
    public class JobSchedule
    {
        public JobSchedule(Type jobType, string cronExpression, string timeZoneId = "Europe/Stockholm")
        {
            JobType = jobType;
            CronExpression = cronExpression;
            TimeZoneId = timeZoneId;
        }

        public Type JobType { get; }
        public string CronExpression { get; }
        public string TimeZoneId { get; }
    }
}
