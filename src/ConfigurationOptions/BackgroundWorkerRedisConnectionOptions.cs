/*
 * Redis connection settings as a distinct type, with no added members.
 */
namespace Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;

public class BackgroundWorkerRedisConnectionOptions : Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions.RedisConnectionOptions
{
}
