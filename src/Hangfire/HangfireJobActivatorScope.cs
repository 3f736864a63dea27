using System;
using System.Collections.Generic;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire;

/// <summary>
/// Job scope that disposes the services it resolved and then the underlying DI scope.
/// </summary>
public class HangfireJobActivatorScope : JobActivatorScope
{
    private readonly IServiceScope _serviceScope;
    private readonly List<IDisposable> _disposables = new();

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

        if (service is IDisposable disposable)
        {
            // Each disposable instance is tracked every time it is resolved, so it can be disposed
            // more than once.
            _disposables.Add(disposable);
        }

        return service;
    }

    /// <summary>
    /// Resolved services are disposed before the scope they came from.
    /// </summary>
    public override void DisposeScope()
    {
        foreach (var disp in _disposables)
        {
            disp.Dispose();
        }

        _serviceScope.Dispose();
    }
}
