/*
 * Base settings class holding an optional cron expression string.
 */
namespace Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;

public class CronExpressionJobOptions
{
    public string? CronExpression { get; set; }
}
