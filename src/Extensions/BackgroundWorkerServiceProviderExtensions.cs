/*
 * Builds Redis connection info, preferring the worker's own options and falling back to the shared
 * Redis options when no address is set.
 */
namespace Weltetor.Wildcat.BackgroundWorker.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using global::Wildcat.Cache.Redis;

public static class BackgroundWorkerServiceProviderExtensions
{
    public static IRedisConnectionInfo GetRedisConnectionInfo(this IServiceProvider sp)
    {
        IOptions<RedisConnectionOptions>? connectionOptions =
            sp.GetService<IOptions<BackgroundWorkerRedisConnectionOptions>>();

        // A missing registration, a null value or an empty address all trigger the fallback.
        if (string.IsNullOrEmpty(connectionOptions?.Value?.Address))
        {
            connectionOptions = sp.GetService<IOptions<RedisConnectionOptions>>();
        }

        return new RedisConnectionInfo(connectionOptions);
    }
}
