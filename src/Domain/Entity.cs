/*
 * Base entity that queues domain events in a list that callers add to, remove from or clear.
 */
using dalrimex.Core.Interfaces.DomainEvent;

namespace dalrimex.Core.Domain;

/// <summary>
/// Domain.IEntity supplies the DomainEvents contract.
/// </summary>
public abstract class Entity : IEntity, Interfaces.Entity.IEntity
{
    public List<IDomainEvent> DomainEvents { get; init; }

    protected Entity()
    {
        // Starting with an empty list lets the event methods work without null checks.
        DomainEvents = new List<IDomainEvent>();
    }

    public void AddDomainEvent(IDomainEvent @event)
    {
        DomainEvents.Add(@event);
    }
    
    public void RemoveDomainEvent(IDomainEvent @event)
    {
        DomainEvents.Remove(@event);
    }
    
    public void ClearDomainEvents()
    {
        DomainEvents.Clear();
    }
}
