/*
 * Default implementations of the domain services that the example host registers. UnitOfWork
 * buffers direct events and publishes them one at a time through MediatR when changes are saved.
 * The correlation id provider and the client context factory just hold a value for the life of
 * their DI scope. HttpContextService copies the current request's headers into a model.
 * MetricsManager creates prometheus-net gauges and counters and keeps them by name behind the
 * IGauge and ICounter wrappers. None of these types depend on one another.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Prometheus;
using Weltetor.Wildcat.Domain.Abstractions.Events.DirectEvents;
using Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;

namespace Weltetor.Wildcat.Domain.Abstractions
{
    /// <summary>
    /// Publishes the collected direct events in process through MediatR.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly IPublisher _publisher;
        private readonly List<IDirectEvent> _directEvents = new();

        public UnitOfWork(IPublisher publisher)
        {
            _publisher = publisher;
        }

        public void AddDirectEvent(IDirectEvent directEvent) => _directEvents.Add(directEvent);

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // The list is copied and cleared before publishing, so events that handlers add while
            // publishing wait for the next save. If a publish throws, the events after it are
            // neither published nor kept.
            var directEvents = _directEvents.ToList();
            _directEvents.Clear();
            foreach (var directEvent in directEvents)
            {
                await _publisher.Publish(directEvent, cancellationToken);
            }
        }
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services
{
    /// <summary>
    /// The host's environment, and the service group from the setting ServiceGroupName, else the
    /// application name.
    /// </summary>
    public class EnvironmentService : IEnvironmentService
    {
        public EnvironmentService(IHostEnvironment hostEnvironment, IConfiguration configuration)
        {
            EnvironmentName = hostEnvironment.EnvironmentName;
            ServiceGroupName = configuration["ServiceGroupName"] ?? hostEnvironment.ApplicationName;
        }

        public string EnvironmentName { get; }

        public string ServiceGroupName { get; }
    }

    public class XCorrelationIdProvider : IXCorrelationIdProvider
    {
        public Guid? CorrelationId { get; private set; }

        /// <summary>
        /// CorrelationId stays null until the first call, and each call replaces the previous id.
        /// </summary>
        public void SetCorrelationId(Guid correlationId) => CorrelationId = correlationId;
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts
{
    /// <summary>
    /// Keeps the client context of the current scope.
    /// </summary>
    public class ClientContextFactory : IClientContextFactory
    {
        public IClientContext? ClientContext { get; private set; }

        /// <summary>
        /// Stores the given context rather than building one. It stays null until the first call,
        /// and a later call replaces it.
        /// </summary>
        public void Create(IClientContext clientContext) => ClientContext = clientContext;
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts
{
    /// <summary>
    /// The current request's headers, or null outside a request.
    /// </summary>
    public class HttpContextService : IHttpContextService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public HttpContextService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<HttpContextModel?> GetHttpContextAsync()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request is null)
            {
                return Task.FromResult<HttpContextModel?>(null);
            }

            var model = new HttpContextModel();
            foreach (var header in request.Headers)
            {
                // A header with several values becomes one comma-joined string through
                // StringValues.ToString; for example, two Accept values a and b give "a,b". Keys
                // match case-insensitively.
                model.Headers[header.Key] = header.Value.ToString();
            }

            return Task.FromResult<HttpContextModel?>(model);
        }
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Metrics
{
    /// <summary>
    /// Labelled metrics in prometheus-net's default registry.
    /// </summary>
    public class MetricsManager : IMetricsManager
    {
        private readonly Dictionary<string, object> _metrics = new();

        /// <summary>
        /// Declaring a name again replaces the stored wrapper. Callers fetch the wrapper with
        /// GetMetric and cast it to IGauge or ICounter.
        /// </summary>
        public void InitializeGauge(string name, string help, params string[] labelNames) =>
            _metrics[name] = new PrometheusGauge(Prometheus.Metrics.CreateGauge(name, help, labelNames));

        public void InitializeCounter(string name, string help, params string[] labelNames) =>
            _metrics[name] = new PrometheusCounter(Prometheus.Metrics.CreateCounter(name, help, labelNames));

        public object? GetMetric(string name) => _metrics.GetValueOrDefault(name);

        private sealed class PrometheusGauge(Gauge gauge) : Gauges.IGauge
        {
            /// <summary>
            /// labelValues must match the label names given at declaration in number and order;
            /// prometheus-net rejects a mismatched count.
            /// </summary>
            public void Set(double value, params string[] labelValues) => gauge.WithLabels(labelValues).Set(value);

            public void Increase(double value, params string[] labelValues) => gauge.WithLabels(labelValues).Inc(value);

            public void Decrease(double value, params string[] labelValues) => gauge.WithLabels(labelValues).Dec(value);
        }

        private sealed class PrometheusCounter(Counter counter) : Counters.ICounter
        {
            public void Increase(double value, params string[] labelValues) => counter.WithLabels(labelValues).Inc(value);
        }
    }
}
