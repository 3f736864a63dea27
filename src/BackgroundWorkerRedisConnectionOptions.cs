/*
 * Separate options type, so the worker's Redis settings can be registered apart from the shared
 * ones.
 */
namespace Weltetor.Wildcat.BackgroundWorker;

using global::Wildcat.Cache.Redis;

public class BackgroundWorkerRedisConnectionOptions : RedisConnectionOptions
{
}
