/*
 * Contract exposing an entity's queued domain events as a mutable list.
 */
using dalrimex.Core.Interfaces.DomainEvent;

namespace dalrimex.Core.Domain;

public interface IEntity
{
    public List<IDomainEvent> DomainEvents { get; init; }
}
