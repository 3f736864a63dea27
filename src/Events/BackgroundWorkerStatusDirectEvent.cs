/*
 * Immutable event carrying a worker ID and status together with client and correlation IDs, all
 * set once in the constructor. Because it implements both the domain direct-event interface and
 * MediatR's INotification, the same object can be handled through either contract.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions.Events.DirectEvents;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using MediatR;


namespace Weltetor.Wildcat.BackgroundWorker.Events;

public class BackgroundWorkerStatusDirectEvent : IDirectEvent, INotification
{
    public BackgroundWorkerStatusDirectEvent(
        string workerId,
        BackgroundWorkerStatus status,
        Guid clientId,
        Guid correlationId)
    {
        WorkerId = workerId;
        Status = status;
        ClientId = clientId;
        CorrelationId = correlationId;
    }

    public string WorkerId { get; }

    public BackgroundWorkerStatus Status { get; }

    public Guid ClientId { get; }

    public Guid CorrelationId { get; }
}
