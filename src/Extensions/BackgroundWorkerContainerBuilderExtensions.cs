/*
 * Autofac registrations for the Hangfire-backed worker. The worker and the queue get one instance
 * per lifetime scope, while the metrics manager and the Redis connection factory are singletons.
 * The factory is registered under the BackgroundWorker key, and the dashboard mapping looks it up
 * under that key through IIndex.
 */
using Weltetor.Wildcat.BackgroundWorker.Hangfire;
using Weltetor.Wildcat.BackgroundWorker.Metrics;
using Weltetor.Wildcat.BackgroundWorker.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Autofac;

namespace Weltetor.Wildcat.BackgroundWorker.Extensions
{
    public static class BackgroundWorkerContainerBuilderExtensions
    {
        public static ContainerBuilder RegisterHangfireWorker(this ContainerBuilder builder)
        {

            builder.RegisterType<HangfireWorker>()
                .As<IBackgroundWorker>()
                .InstancePerLifetimeScope();

            builder.RegisterType<HangfireWorkerQueue>()
                .As<IBackgroundWorkerQueue>()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<HangfireMetricsManager>()
                .As<IHangfireMetricsManager>()
                .SingleInstance();

            builder.RegisterType<RedisConnectionFactory>()
                .Keyed<IRedisConnectionFactory>(RedisConnectionType.BackgroundWorker)
                .SingleInstance();


            return builder;
        }
    }
}
