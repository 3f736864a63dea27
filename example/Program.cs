// An example host: registers the library and sets it going. Start it with redis-server running,
// as the README says.
using System.Security.Claims;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CorrelationId.DependencyInjection;
using idunno.Authentication.Basic;
using Prometheus;
using Serilog;
using Weltetor.Wildcat.BackgroundWorker;
using Weltetor.Wildcat.BackgroundWorker.ConfigurationOptions;
using Weltetor.Wildcat.BackgroundWorker.Extensions;
using Weltetor.Wildcat.BackgroundWorker.Models;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using ILogger = Serilog.ILogger;

namespace Weltetor.Wildcat.BackgroundWorker.Example;

/// <summary>
/// The reply of API jobs, for every kind of error too.
/// </summary>
public class ExampleReply
{
    public string Message { get; set; }

    public string? ErrorCode { get; set; }
}

public static class ExampleHost
{
    /// <summary>
    /// Builds the app through Build and then blocks, running it until the host shuts down.
    /// </summary>
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Returns the fully configured app without starting it; only Main runs it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Autofac must be the service provider factory before ConfigureContainer<ContainerBuilder>
        // is used, because the RegisterHangfireWorker callback runs only against an Autofac
        // container.
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(container => container.RegisterHangfireWorker());

        var services = builder.Services;
        // Runs ahead of the worker registrations, so the option bindings and services that they
        // read are already in the collection.
        services.AddHostServices(builder.Configuration);
        services.AddHangfireJobWorker<ExampleReply, ExampleReply, ExampleReply, ExampleReply, ExampleReply, ExampleReply>();
        services.AddHangfireWorkerServer(options =>
        {
            options.ServerName = Environment.MachineName;
            options.Queues = ["default", "recurring-jobs"];
            // Five workers per logical processor: on an 8-core machine the server runs 40 workers
            // across both queues.
            options.WorkerCount = Environment.ProcessorCount * 5;
        }, shutdownTimeout: TimeSpan.FromSeconds(15));
        services.AddBackgroundWorkerJobs();

        services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme)
            .AddBasic(options =>
            {
                options.Realm = "Background worker";
                options.AllowInsecureProtocol = true;
                options.Events = new BasicAuthenticationEvents
                {
                    OnValidateCredentials = context =>
                    {
                        // Only the fixed user name Dashboard-User is accepted, with the password
                        // read from the Dashboard:Password setting on every attempt.
                        if (context.Username == "Dashboard-User" && context.Password == builder.Configuration["Dashboard:Password"])
                        {
                            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(
                                [new Claim(ClaimTypes.Name, context.Username)], context.Scheme.Name));
                            // Calling Success is the only way to authenticate; if it is not
                            // called, the Basic handler fails the request.
                            context.Success();
                        }

                        // Both outcomes return a completed task, because the result travels on the
                        // context, not on the task.
                        return Task.CompletedTask;
                    }
                };
            });
        services.AddBackgroundWorkerDashboardAuthorization();

        var app = builder.Build();
        // Authentication must run before authorization and before the dashboard endpoint, so that
        // the dashboard's authorization check sees the Basic-authenticated user.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapBackgroundWorkerDashboard("/hangfire", app.Services);
        // Exposes prometheus-net's default registry, which holds the gauges and counters that
        // MetricsManager creates, at the library's default /metrics path.
        app.MapMetrics();
        return app;
    }

    /// <summary>
    /// The settings that the library reads while registering, and the services that it resolves.
    /// </summary>
    public static IServiceCollection AddHostServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Each options type is bound to the configuration section named exactly like the type.
        services.Configure<BackgroundWorkerRedisConnectionOptions>(configuration.GetSection(nameof(BackgroundWorkerRedisConnectionOptions)));
        services.Configure<BackgroundJobSettings>(configuration.GetSection(nameof(BackgroundJobSettings)));
        services.Configure<DeleteFailedBackgroundJobOptions>(configuration.GetSection(nameof(DeleteFailedBackgroundJobOptions)));

        // One console Serilog logger instance is shared by the whole container as a singleton.
        services.AddSingleton<ILogger>(new LoggerConfiguration().WriteTo.Console().CreateLogger());
        services.AddDefaultCorrelationId();
        services.AddMediatR(config => config.RegisterServicesFromAssemblyContaining<ExampleReply>());

        // Declared before anything resolves HangfireMetricsManager.
        var metricsManager = new MetricsManager();
        // The metrics are created here, before the container exists, and this same instance is
        // registered, so every consumer finds them already declared.
        metricsManager.InitialzieHangfireMetrics();
        services.AddSingleton<IMetricsManager>(metricsManager);

        services.AddSingleton<IEnvironmentService, EnvironmentService>();
        // Scoped: every DI scope gets its own correlation id, event list and client context, so
        // values set in one scope do not leak into another.
        services.AddScoped<IXCorrelationIdProvider, XCorrelationIdProvider>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IClientContextFactory, ClientContextFactory>();
        services.AddHttpContextAccessor();
        services.AddScoped<IHttpContextService, HttpContextService>();
        return services;
    }
}
