using Microsoft.Extensions.Options;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;

namespace Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions
{
    public class RedisConnectionOptions
    {
        /// <summary>
        /// host:port of the Redis server.
        /// </summary>
        public string Address { get; set; }

        public string? Password { get; set; }

        public bool UseSSL { get; set; }
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Databases.Redis
{
    /// <summary>
    /// Anything whose Redis keys sit under one root key.
    /// </summary>
    public abstract class RedisControlEntity
    {
        public abstract string RootKey { get; }
    }

    public interface IRedisConnection : IDisposable
    {
        string RootKey { get; }
    }

    public interface IRedisConnectionFactory
    {
        IRedisConnection CreateConnection(RedisConnectionOptions redisConnectionOptions);
    }

    public enum RedisConnectionType
    {
        BackgroundWorker
    }
}

namespace Wildcat.Cache.Redis
{
    /// <summary>
    /// The shared cache settings; the same settings as the domain's RedisConnectionOptions.
    /// </summary>
    public class RedisConnectionOptions : Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions.RedisConnectionOptions
    {
    }

    public interface IRedisConnectionInfo
    {
        string Address { get; }

        string? Password { get; }

        bool UseSSL { get; }
    }

    /// <summary>
    /// The Redis settings chosen for a connection.
    /// </summary>
    public class RedisConnectionInfo : IRedisConnectionInfo
    {
        public RedisConnectionInfo(IOptions<RedisConnectionOptions>? options)
        {
            Address = options?.Value?.Address;
            Password = options?.Value?.Password;
            UseSSL = options?.Value?.UseSSL ?? false;
        }

        public string Address { get; }

        public string? Password { get; }

        public bool UseSSL { get; }
    }
}
