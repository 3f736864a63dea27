/*
 * Builds a RedisConnection on the first request and returns that same instance afterwards. Its key
 * prefix comes from the environment and service group names. Disposing the factory disposes the
 * cached connection.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using StackExchange.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Services;

namespace Weltetor.Wildcat.BackgroundWorker.Redis;

/// <summary>
/// Factory for RedisConnection singleton
/// </summary>
public sealed class RedisConnectionFactory : IRedisConnectionFactory, IDisposable
{
    private readonly IEnvironmentService _environmentService;
    private IRedisConnection _redisConnection;

    public RedisConnectionFactory(IEnvironmentService environmentService)
    {
        _environmentService = environmentService;
    }

    public IRedisConnection CreateConnection(RedisConnectionOptions redisConnectionOptions)
    {
        // Later calls ignore their options argument and get the first connection.
        if (_redisConnection is not null)
        {
            return _redisConnection;
        }

        var configurationOptions = new StackExchange.Redis.ConfigurationOptions
        {
            EndPoints = { redisConnectionOptions.Address },
            Password = redisConnectionOptions.Password,
            Ssl = redisConnectionOptions.UseSSL,
            AbortOnConnectFail = false
        };

        // An empty, Develop or Development environment name (any case) uses the machine name as
        // the prefix, which keeps each machine's keys apart. Otherwise, for example, environment
        // Production and group Orders give "Production:Orders:".
        var rootKey = string.IsNullOrEmpty(_environmentService.EnvironmentName) ||
                     string.Equals(_environmentService.EnvironmentName, "Develop", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(_environmentService.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase) ?
                     Environment.MachineName + ":" + _environmentService.ServiceGroupName + ":" :
                     _environmentService.EnvironmentName + ":" + _environmentService.ServiceGroupName + ":";

        _redisConnection = new RedisConnection(configurationOptions, rootKey);

        return _redisConnection;
    }

    public void Dispose()
    {
        _redisConnection?.Dispose();

        GC.SuppressFinalize(this);
    }
}
