/*
 * Publishes a domain event asynchronously, with an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace dalrimex.Core.Interfaces.DomainEvent;

public interface IDomainEventBus
{
    Task Publish(IDomainEvent domainEvent, CancellationToken cancellationToken = default);
}
