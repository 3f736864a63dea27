/*
 * Service-collection extensions that wire up Hangfire storage, job runners, a processing server,
 * dashboard authorization and a scheduled cleanup job. The two worker-setup methods first register
 * runners, then build a temporary provider to read the Redis and batch settings. They open a Redis
 * connection and configure Hangfire's activator, filters, batches and Redis storage, and the
 * background variant also adds throttling. The server is configured separately in
 * AddHangfireWorkerServer, and AddBackgroundWorkerJobs schedules the failed-job cleanup and
 * registers the hosted service.
 */
using Weltetor.Wildcat.BackgroundWorker;
using Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;
using Weltetor.Wildcat.BackgroundWorker.Constants;
using Weltetor.Wildcat.BackgroundWorker.Hangfire;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Filters;
using Weltetor.Wildcat.BackgroundWorker.Hangfire.JobRunners;
using Weltetor.Wildcat.BackgroundWorker.Metrics;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.BackgroundWorker.Redis;
using Weltetor.Wildcat.BackgroundWorker.Services;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Hangfire;
using Hangfire.Client;
using Hangfire.Pro.Redis;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Throttling;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Weltetor.Wildcat.BackgroundWorker.Extensions;

public static class BackgroundWorkerServiceCollectionExtensions
{
    /// <summary>
    /// The six type parameters only flow into the runner types registered by AddHangfireJobRunners.
    /// The constraints require every specific response type to derive from TBaseResponse.
    /// </summary>
    public static IServiceCollection AddHangfireJobWorker
        <TBaseResponse,
         TBadRequestResponse,
         TRequestErrorResponse,
         TLockedResponse,
         TNotFoundResponse,
         TGenericNotFoundResponse>
        (
            [NotNull] this IServiceCollection services
        )
        where TBaseResponse : class
        where TBadRequestResponse : TBaseResponse
        where TRequestErrorResponse : TBaseResponse
        where TLockedResponse : TBaseResponse
        where TNotFoundResponse : TBaseResponse
        where TGenericNotFoundResponse : TBaseResponse
    {
        if (services is null)
            throw new ArgumentNullException(nameof(services));

        // Registers the combined runner under Hangfire's performer, factory and state-changer
        // interfaces before Hangfire itself is configured below.
        services.AddHangfireJobRunners<
                    TBaseResponse,
                    TBadRequestResponse,
                    TRequestErrorResponse,
                    TLockedResponse,
                    TNotFoundResponse,
                    TGenericNotFoundResponse>();

        // This throwaway provider snapshots the registrations made so far and is used only to read
        // settings and services while configuring Hangfire. Anything registered after this call is
        // not visible through it.
        var serviceProvider = services.BuildServiceProvider();

        BackgroundJobSettings? settings = serviceProvider.GetService<IOptions<BackgroundJobSettings>>()?.Value;
        // Batch expiry falls back to seven days when no BackgroundJobSettings are resolved. A
        // configured value of 2 days gives a two-day expiry, and no settings give
        // TimeSpan.FromDays(7).
        TimeSpan batchJobExpirationTime = settings?.DeleteSuccessfulOlderThan ?? TimeSpan.FromDays(7);

        var metricsManager = serviceProvider.GetService<IMetricsManager>();
        var environmentService = serviceProvider.GetService<IEnvironmentService>();
        var logger = serviceProvider.GetService<ILogger>();

        // The factory is built directly from the environment service instead of being resolved
        // from the container.
        var redisConnectionFactory = new RedisConnectionFactory(environmentService);

        var options = serviceProvider.GetService<IOptions<BackgroundWorkerRedisConnectionOptions>>();
        
        // The connection is created here, outside the configuration lambda, which captures it. Its
        // string form and the storage options derived from it configure Hangfire's Redis storage.
        var redisConnection = redisConnectionFactory.CreateConnection(options.Value);

        // Hangfire
        services.AddHangfire((provider, configuration) => configuration
            .UseActivator(new HangfireJobActivator(provider))
            .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
            .UseHangfireSerializerSettings()
            .UseSerilogLogProvider()
            .UseFilter(new HangfireJobInterceptorFilter(provider))
            .UseFilterProvider(new HangfireJobFilterProvider())
            .UseBatches(batchJobExpirationTime)
            .UseRedisStorage(redisConnection.ToString(), JobStorageService.JobStorageOptions(redisConnection)));
        redisConnectionFactory.Dispose();


        return services;
    }

    /// <summary>
    /// Uses the same storage setup as AddHangfireJobWorker, but registers only the plain background
    /// runner and adds throttling. Throttled jobs are retried after at least
    /// minimumThrottleDelayInSeconds, so the default of 5 gives TimeSpan.FromSeconds(5) and a value
    /// of 30 gives 30 seconds.
    /// </summary>
    public static IServiceCollection AddHangfireBackgroundJobWorker
        (
            [NotNull] this IServiceCollection services,
            int minimumThrottleDelayInSeconds = 5
        )

    {
        if (services is null)
            throw new ArgumentNullException(nameof(services));

        // The runner is registered before the temporary provider is built, so that provider can
        // resolve it.
        services.AddHangfireBackgroundJobRunner();

        var serviceProvider = services.BuildServiceProvider();
        var redisConnectionFactory = new RedisConnectionFactory(serviceProvider.GetService<IEnvironmentService>());
        
        var options = serviceProvider.GetService<IOptions<BackgroundWorkerRedisConnectionOptions>>();
        var redisConnection = redisConnectionFactory.CreateConnection(options.Value);

        // These settings are read after the connection is opened, with the same seven-day fallback
        // as in AddHangfireJobWorker.
        var backgroundJobSettings = serviceProvider.GetService<IOptions<BackgroundJobSettings>>()?.Value;
        TimeSpan batchJobExpirationTime = backgroundJobSettings?.DeleteSuccessfulOlderThan ?? TimeSpan.FromDays(7);

        // Hangfire
        services.AddHangfire((provider, configuration) => configuration
            .UseActivator(new HangfireJobActivator(provider))
            .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
            .UseHangfireSerializerSettings()
            .UseSerilogLogProvider()
            .UseFilter(new HangfireJobInterceptorFilter(provider))
            .UseFilterProvider(new HangfireJobFilterProvider())
            .UseBatches(batchJobExpirationTime)
            .UseRedisStorage(redisConnection.ToString(), JobStorageService.JobStorageOptions(redisConnection))
            .UseThrottling(new HangfireThrottledJobFilterProvider(), ThrottlingAction.RetryJob, TimeSpan.FromSeconds(minimumThrottleDelayInSeconds)));
                
        return services;
    }

    /// <summary>
    /// Builds BackgroundWorkerServerOptions by running the caller's action on a fresh instance,
    /// then copies the server name, queues and worker count into Hangfire's server options. The
    /// shutdown timeout always comes from the argument.
    /// </summary>
    public static IServiceCollection AddHangfireWorkerServer
        (
            [NotNull] this IServiceCollection services,
            [NotNull] Action<BackgroundWorkerServerOptions> optionsAction,
            TimeSpan shutdownTimeout,
            TimeSpan? schedulePollingInterval = null
        )
    {
        if (services is null)
            throw new ArgumentNullException(nameof(services));

        if (optionsAction is null)
            throw new ArgumentNullException(nameof(optionsAction));

        var serverOptions = new BackgroundWorkerServerOptions();
        // The action runs once, right here, and its results are captured for the later Hangfire
        // options callback.
        optionsAction(serverOptions);

        return services.AddHangfireServer(options =>
        {
            options.ServerName = serverOptions.ServerName;
            options.Queues = serverOptions.Queues;
            options.WorkerCount = serverOptions.WorkerCount;
            options.ShutdownTimeout = shutdownTimeout;
            // Without an interval, Hangfire's default polling delay applies. Passing
            // TimeSpan.FromSeconds(5) checks for due scheduled jobs every five seconds.
            options.SchedulePollingInterval = schedulePollingInterval ?? DelayedJobScheduler.DefaultPollingDelay;
        });
    }

    public static IServiceCollection AddHangfireJobRunners
        <TBaseResponse,
         TBadRequestResponse,
         TRequestErrorResponse,
         TLockedResponse,
         TNotFoundResponse,
         TGenericNotFoundResponse>
        (
            [NotNull] this IServiceCollection services
        )
        where TBaseResponse : class
        where TBadRequestResponse : TBaseResponse
        where TRequestErrorResponse : TBaseResponse
        where TLockedResponse : TBaseResponse
        where TNotFoundResponse : TBaseResponse
        where TGenericNotFoundResponse : TBaseResponse
    {
        // Both concrete runners are also registered as themselves, so they can be resolved
        // directly within a scope.
        services.AddScoped<HangfireBackgroundJobRunner>();
        services.AddScoped<HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();

        // The three interface registrations are separate, so within one scope each interface
        // resolves its own HangfireJobRunners instance rather than a shared one.
        services.AddScoped<IBackgroundJobPerformer, HangfireJobRunners<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        services.AddScoped<IBackgroundJobFactory, HangfireJobRunners<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        services.AddScoped<IBackgroundJobStateChanger, HangfireJobRunners<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        return services;
    }

    public static IServiceCollection AddHangfireApiJobRunner
        <TBaseResponse,
        TBadRequestResponse,
        TRequestErrorResponse,
        TLockedResponse,
        TNotFoundResponse,
        TGenericNotFoundResponse>
        (
            [NotNull] this IServiceCollection services
        )
        where TBaseResponse : class
        where TBadRequestResponse : TBaseResponse
        where TRequestErrorResponse : TBaseResponse
        where TLockedResponse : TBaseResponse
        where TNotFoundResponse : TBaseResponse
        where TGenericNotFoundResponse : TBaseResponse
    {
        // Routes all three Hangfire interfaces straight to the API runner, again as three
        // independent scoped registrations.
        services.AddScoped<IBackgroundJobPerformer, HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        services.AddScoped<IBackgroundJobFactory, HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        services.AddScoped<IBackgroundJobStateChanger, HangfireApiBackgroundJobRunner<TBaseResponse, TBadRequestResponse, TRequestErrorResponse, TLockedResponse, TNotFoundResponse, TGenericNotFoundResponse>>();
        return services;
    }

    public static IServiceCollection AddHangfireBackgroundJobRunner(
        [NotNull] this IServiceCollection services)
    {
        // Plain-runner counterpart of the registrations above, called by
        // AddHangfireBackgroundJobWorker.
        services.AddScoped<IBackgroundJobPerformer, HangfireBackgroundJobRunner>();
        services.AddScoped<IBackgroundJobFactory, HangfireBackgroundJobRunner>();
        services.AddScoped<IBackgroundJobStateChanger, HangfireBackgroundJobRunner>();
        return services;
    }

    public static IServiceCollection AddBackgroundWorkerDashboardAuthorization(
        this IServiceCollection services)
    {
        services.AddAuthorization(options =>
        {
            options.AddPolicy(Policies.BackgroundWorkerDashboardUser, policy =>
            {
                // The policy passes only for an authenticated user signed in through the "Basic"
                // scheme whose name matches "Dashboard-User".
                policy.AddAuthenticationSchemes("Basic")
                .RequireUserName("Dashboard-User")
                .RequireAuthenticatedUser();
            });
        });

        return services;
    }

    public static IServiceCollection AddBackgroundWorkerJobs(
        this IServiceCollection services)
    {
        // Reads the cleanup options through another throwaway provider and throws
        // ArgumentNullException when the cron expression is missing. The job's constructor repeats
        // the same check when the job is resolved.
        var deleteFailedBackgroundJobsOptions = services.BuildServiceProvider()
            .GetService<IOptions<DeleteFailedBackgroundJobOptions>>()?.Value;

        if (deleteFailedBackgroundJobsOptions?.CronExpression is null)
            throw new ArgumentNullException(nameof(DeleteFailedBackgroundJobOptions));

        // A single pre-built JobSchedule instance pairs the cleanup job type with the configured
        // cron expression and a fixed time zone ID.
        services.AddSingleton(
            new JobSchedule(
                jobType: typeof(Weltetor.Wildcat.BackgroundWorker.BackgroundJobs.DeleteFailedBackgroundJobs),
                cronExpression: deleteFailedBackgroundJobsOptions!.CronExpression,
                "Europe/Stockholm"));

        // Scoped, so resolutions within one scope share an instance, and each new instance
        // re-checks the options in its constructor.
        services.AddScoped<BackgroundWorker.BackgroundJobs.DeleteFailedBackgroundJobs>();

        services.AddHostedService<BackgroundJobHostedService>();

        return services;
    }
}
