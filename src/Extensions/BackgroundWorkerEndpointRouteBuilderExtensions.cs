/*
 * Maps the Hangfire dashboard at the given route and reads job data from the background worker's
 * Redis store. The method resolves the keyed Redis connection factory and the worker's connection
 * options from the supplied service provider, then builds a connection. It passes the connection's
 * string form and the storage options derived from it to a new RedisStorage, and attaches the
 * dashboard policy to the endpoint.
 */
using Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;
using Weltetor.Wildcat.BackgroundWorker.Constants;
using Weltetor.Wildcat.BackgroundWorker.Services;
using Weltetor.Wildcat.Domain.Abstractions.ConfigurationOptions;
using Weltetor.Wildcat.Domain.Abstractions.Databases.Redis;
using Autofac.Features.Indexed;
using Hangfire;
using Hangfire.Annotations;
using Hangfire.Dashboard;
using Hangfire.Pro.Redis;
using Hangfire.Throttling;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Weltetor.Wildcat.BackgroundWorker.Extensions
{
    public static class BackgroundWorkerEndpointRouteBuilderExtensions
    {
        public static IEndpointRouteBuilder MapBackgroundWorkerDashboard(
            [NotNull] this IEndpointRouteBuilder endpoints,
            [NotNull] string pattern,
            [NotNull] IServiceProvider serviceProvider,
            bool isReadOnly = true)
        {
            var redisConnectionFactory = serviceProvider.GetService<IIndex<RedisConnectionType, IRedisConnectionFactory>>()[RedisConnectionType.BackgroundWorker];
            var options = serviceProvider.GetService<IOptions<BackgroundWorkerRedisConnectionOptions>>();
            
            var connection = redisConnectionFactory.CreateConnection(options.Value);

            // The filter list is empty, so Hangfire adds no checks of its own and access depends
            // on the BackgroundWorkerDashboardUser policy attached to the endpoint. isReadOnly is
            // captured once and returned for every request.
            endpoints.MapHangfireDashboard(pattern,
                new DashboardOptions
                {
                    Authorization = new List<IDashboardAuthorizationFilter>(),
                    IsReadOnlyFunc = context => isReadOnly
                },
            new RedisStorage(
                connection.ToString(),
                JobStorageService.JobStorageOptions(connection))).RequireAuthorization(Policies.BackgroundWorkerDashboardUser);

            return endpoints;
        }
    }
}
