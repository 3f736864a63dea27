/*
 * Holds one StackExchange.Redis multiplexer together with the key prefix for this service's Redis
 * data, and owns and disposes that multiplexer.
 */
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using StackExchange.Redis;
using System;

namespace Weltetor.Wildcat.BackgroundWorker.Redis;

/// <summary>
/// Wrapper class for the Redis connection multiplexer
/// </summary>
public sealed class RedisConnection : RedisControlEntity, IRedisConnection, IDisposable
{
    private readonly StackExchange.Redis.ConfigurationOptions _configurationOptions;
    private readonly ConnectionMultiplexer _connectionMultiplexer;
    private bool _disposedValue;

    public RedisConnection(StackExchange.Redis.ConfigurationOptions configurationOptions, string rootKey)
    {
        _configurationOptions = configurationOptions;
        // Connects synchronously during construction. With AbortOnConnectFail off, as the factory
        // sets it, an unreachable server does not make this throw.
        _connectionMultiplexer = ConnectionMultiplexer.Connect(configurationOptions);
        RootKey = rootKey;
    }

    public override string RootKey { get; }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless; only the first call disposes the
        // multiplexer.
        if (!_disposedValue)
        {
            _disposedValue = true;
            _connectionMultiplexer.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    public override string ToString()
    {
        return _configurationOptions.ToString();
    }
}
