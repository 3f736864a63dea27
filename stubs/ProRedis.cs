// Stand-in for the commercial Hangfire.Pro.Redis package, which no registry serves: the members
// that the library calls, handing on to the served Hangfire.Redis.StackExchange storage with the
// same key prefix, so that jobs really live in Redis.
// A 1 s FetchTimeout: a job whose fetch-channel message a worker missed waits no 3 minute default.
using Hangfire.Annotations;

namespace Hangfire.Pro.Redis;

public class RedisStorageOptions
{
    /// <summary>
    /// Every key of the storage starts with it.
    /// </summary>
    public string Prefix { get; set; } = "{hangfire}:";
}

public class RedisStorage : Hangfire.Redis.StackExchange.RedisStorage
{
    public RedisStorage(string connectionString, RedisStorageOptions options)
        : base(connectionString, new Hangfire.Redis.StackExchange.RedisStorageOptions
        {
            Prefix = options.Prefix,
            FetchTimeout = TimeSpan.FromSeconds(1)
        })
    {
    }
}

public static class RedisStorageExtensions
{
    public static IGlobalConfiguration<RedisStorage> UseRedisStorage(
        [NotNull] this IGlobalConfiguration configuration,
        [NotNull] string connectionString,
        [NotNull] RedisStorageOptions options)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));

        return configuration.UseStorage(new RedisStorage(connectionString, options));
    }
}
