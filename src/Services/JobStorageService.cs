/*
 * Builds Hangfire Redis storage options whose key prefix is the connection's root key plus
 * "hangfire:", for example "Production:Orders:hangfire:".
 */
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Hangfire.Pro.Redis;

namespace Weltetor.Wildcat.BackgroundWorker.Services
{
    public static class JobStorageService
    {
        public static RedisStorageOptions JobStorageOptions(IRedisConnection redisConnection)
        {
            return new RedisStorageOptions
            {
                Prefix = redisConnection.RootKey + "hangfire" + ":"
            };
        }
    }
}
