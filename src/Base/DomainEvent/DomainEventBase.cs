/*
 * Base domain event that stamps TriggeredOn with the UTC creation time.
 */
using dalrimex.Core.Interfaces.DomainEvent;

namespace dalrimex.Core.Base.DomainEvent;

// ReSharper disable twice RecordEqualityContractCanBeSealed
public abstract record DomainEventBase : IDomainEvent
{
    public DateTime TriggeredOn { get; protected set; }

    protected DomainEventBase()
    {
        TriggeredOn = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Record copies, as made by with expressions, keep the original timestamp.
    /// </summary>
    protected DomainEventBase(DomainEventBase original)
    {
        TriggeredOn = original.TriggeredOn;
    }
}
