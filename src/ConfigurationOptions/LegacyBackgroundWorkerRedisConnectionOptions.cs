/*
 * Another distinct Redis connection settings type, with no added members.
 */
namespace Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions
{
    public class LegacyBackgroundWorkerRedisConnectionOptions : Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions.RedisConnectionOptions
    {
    }
}
