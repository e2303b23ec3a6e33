/*
 * Domain event bus that hands each event to MediatR's Publish, passing the cancellation token
 * through.
 */
using dalrimex.Core.Interfaces.DomainEvent;
using MediatR;

namespace dalrimex.Core.Base.DomainEvent;

public class DomainEventBusBase(IMediator mediator) : IDomainEventBus
{
    private readonly IMediator _mediator = mediator;

    public Task Publish(IDomainEvent domainEvent, CancellationToken cancellationToken = default) =>
        _mediator.Publish(domainEvent, cancellationToken);
}
