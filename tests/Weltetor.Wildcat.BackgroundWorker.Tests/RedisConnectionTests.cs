/*
 * Tests the worker's Redis connection. The factory builds a root key of environment name plus
 * service group, and uses the machine name for development environments. Hangfire storage built
 * from that connection writes jobs under the key, and a factory keeps returning its first
 * connection. Worker connection options fall back to the shared cache options when their address
 * is empty.
 */
using Hangfire;
using Hangfire.Pro.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Weltetor.Wildcat.BackgroundWorker.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Redis;
using Weltetor.Wildcat.BackgroundWorker.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Xunit;

namespace Weltetor.Wildcat.BackgroundWorker.Tests;

/// <summary>
/// The Redis connection, its root key and the settings it is made from.
/// </summary>
[Collection("Redis")]
public class RedisConnectionTests
{
    private readonly RedisServer _redis;

    public RedisConnectionTests(RedisServer redis)
    {
        _redis = redis;
    }

    /// <summary>
    /// Fixes the service group at "Billing", so only the environment name varies between cases.
    /// </summary>
    private sealed class Environment(string environmentName) : IEnvironmentService
    {
        public string EnvironmentName => environmentName;

        public string ServiceGroupName => "Billing";
    }

    [Fact]
    public void Jobs_are_stored_under_the_root_key_of_the_environment()
    {
        using var factory = new RedisConnectionFactory(new Environment("Prod"));
        var connection = factory.CreateConnection(new BackgroundWorkerRedisConnectionOptions { Address = _redis.Address });
        var storage = new RedisStorage(connection.ToString(), JobStorageService.JobStorageOptions(connection));

        var jobId = new BackgroundJobClient(storage).Enqueue(() => Console.WriteLine("root key"));

        Assert.Equal("Prod:Billing:", connection.RootKey);
        Assert.True(_redis.Multiplexer.GetDatabase().KeyExists($"Prod:Billing:hangfire:job:{jobId}"));
        // A second call with a different address still returns the first instance, so later
        // options do not replace the connection.
        Assert.Same(connection, factory.CreateConnection(new BackgroundWorkerRedisConnectionOptions { Address = "other:1" }));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Develop")]
    [InlineData("development")]
    public void Development_root_key_is_the_machine_name(string? environmentName)
    {
        // Null, "Develop" and "development" are all expected to give the machine name in place of
        // the environment.
        using var factory = new RedisConnectionFactory(new Environment(environmentName));

        var connection = factory.CreateConnection(new BackgroundWorkerRedisConnectionOptions { Address = _redis.Address });

        Assert.Equal(System.Environment.MachineName + ":Billing:", connection.RootKey);
    }

    [Fact]
    public void Worker_settings_fall_back_to_the_shared_cache_settings()
    {
        var services = new ServiceCollection();
        services.Configure<global::Wildcat.Cache.Redis.RedisConnectionOptions>(o => o.Address = "cache:6379");
        // An empty worker address counts as unset, so the cache address is used.
        services.Configure<BackgroundWorkerRedisConnectionOptions>(o => o.Address = "");
        Assert.Equal("cache:6379", services.BuildServiceProvider().GetRedisConnectionInfo().Address);

        // Once the worker address is set, it wins over the cache address.
        services.Configure<BackgroundWorkerRedisConnectionOptions>(o => o.Address = _redis.Address);
        Assert.Equal(_redis.Address, services.BuildServiceProvider().GetRedisConnectionInfo().Address);
    }
}
