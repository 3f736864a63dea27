using System;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire;

/// <summary>
/// Job scope over a DI scope; disposing it disposes the DI scope, which disposes the services it
/// owns and leaves singletons to the root container.
/// </summary>
public class HangfireJobActivatorScope : JobActivatorScope
{
    private readonly IServiceScope _serviceScope;

    public HangfireJobActivatorScope(IServiceScope serviceScope)
    {
        _serviceScope = serviceScope;
    }

    public override object Resolve(Type type)
    {
        var service = _serviceScope.ServiceProvider.GetService(type);

        if (service is null)
        {
            throw new InvalidOperationException($"Could not resolve type '{type.FullName}' from the service provider.");
        }

        return service;
    }

    public override void DisposeScope()
    {
        _serviceScope.Dispose();
    }
}
