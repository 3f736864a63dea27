/*
 * Cron schedule settings plus a retention period in whole days.
 */
namespace Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;

public class DeleteFailedBackgroundJobOptions : CronExpressionJobOptions
{
    public int RetentionPeriod { get; set; }
}
