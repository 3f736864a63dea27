/*
 * Lets Hangfire create job objects through Microsoft dependency injection and prepares a DI scope
 * for each job run. BeginScope sets the correlation id inside that scope. When a job argument
 * carries a client context, BeginScope sets that too, so scoped services resolved from the scope
 * see both values.
 */
using Weltetor.Wildcat.BackgroundWorker.Hangfire.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts;
using CorrelationId.Abstractions;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire
{
    public class HangfireJobActivator : JobActivator
    {
        private readonly IServiceProvider _serviceProvider;

        public HangfireJobActivator(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public override object ActivateJob(Type type)
        {
            // Resolves from the root provider, not from a scope. An unregistered type throws
            // InvalidOperationException instead of returning null.
            var service = _serviceProvider.GetService(type);

            if (service is null)
            {
                throw new InvalidOperationException($"Could not resolve type '{type.FullName}' from the service provider.");
            }

            return service;
        }

        public override JobActivatorScope BeginScope(JobActivatorContext context)
        {
            var scope = new HangfireJobActivatorScope(_serviceProvider.CreateScope());
            var correlationContextFactory = scope.Resolve(typeof(ICorrelationContextFactory)) as ICorrelationContextFactory;
            // Resolve already throws when nothing is registered, so this check fires only when the
            // registered object does not implement the interface.
            if (correlationContextFactory is null) throw new ArgumentNullException(nameof(correlationContextFactory));
            // This provider is the fallback when the Hangfire context holds no correlation id. If
            // both are empty a new Guid is used, so every job run gets an id, stored under the
            // X-Correlation-ID name.
            var xCorrelationIdProvider = scope.Resolve(typeof(IXCorrelationIdProvider)) as IXCorrelationIdProvider;
            if (xCorrelationIdProvider is null) throw new ArgumentNullException(nameof(xCorrelationIdProvider));

            // Set the correlation ID in the current context from the Hangfire context
            correlationContextFactory.Create(context.GetCorrelationId()?.ToString() ?? xCorrelationIdProvider.CorrelationId?.ToString() ?? Guid.NewGuid().ToString(), "X-Correlation-ID");

            // Set the client context for the current job
            var clientContext = context.BackgroundJob.Job.Args.FirstOrDefault(a => a is IClientContext) as IClientContext;

            // Only the first job argument that implements IClientContext is used. Without such an
            // argument, IClientContextFactory is never resolved, so those jobs need no factory
            // registered.
            if (clientContext is not null)
            {
                if (scope.Resolve(typeof(IClientContextFactory)) is not IClientContextFactory clientContextFactory) throw new ArgumentNullException(nameof(clientContextFactory));
                clientContextFactory.Create(clientContext);
            }

            return scope;
        }
    }
}
