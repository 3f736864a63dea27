using Weltetor.Wildcat.Domain.Abstractions.Events.DirectEvents;
using Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts;
using Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts;

namespace Weltetor.Wildcat.Domain.Abstractions
{
    /// <summary>
    /// Collects direct events and publishes them when the changes are saved.
    /// </summary>
    public interface IUnitOfWork
    {
        void AddDirectEvent(IDirectEvent directEvent);

        Task SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services
{
    public interface IEnvironmentService
    {
        string EnvironmentName { get; }

        string ServiceGroupName { get; }
    }

    /// <summary>
    /// The correlation id of the current scope.
    /// </summary>
    public interface IXCorrelationIdProvider
    {
        Guid? CorrelationId { get; }

        void SetCorrelationId(Guid correlationId);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.ClientContexts
{
    public interface IClientContextFactory
    {
        void Create(IClientContext clientContext);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts
{
    public interface IHttpContextService
    {
        /// <summary>
        /// Null outside an HTTP request.
        /// </summary>
        Task<HttpContextModel?> GetHttpContextAsync();
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Models.ClientContexts
{
    /// <summary>
    /// The client on whose behalf a job runs.
    /// </summary>
    public interface IClientContext
    {
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Models.HttpContexts
{
    /// <summary>
    /// The current request as the worker reads it.
    /// </summary>
    public class HttpContextModel
    {
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Events.DirectEvents
{
    /// <summary>
    /// An event published in process when the unit of work is saved.
    /// </summary>
    public interface IDirectEvent
    {
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Events.IntegrationEvents
{
    /// <summary>
    /// An event received from another service.
    /// </summary>
    public interface IIntegrationEvent
    {
    }
}
