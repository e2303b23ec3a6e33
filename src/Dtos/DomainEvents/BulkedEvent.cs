/*
 * A domain event for a batch of entities of one type and change state, each paired with an
 * optional original value, stamped in UTC when the event object is created.
 */
using dalrimex.Core.Interfaces.DomainEvent;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Core.Dtos.DomainEvents;

public sealed record BulkedEvent : IDomainEvent
{
    public EntityState EntityState { get; set; }

    public Type EntityType { get; set; } = null!;

    public List<BulkedEventData> Data { get; set; } = [];

    /// <summary>
    /// Time of event.
    /// </summary>
    public DateTime TriggeredOn { get; } = DateTime.UtcNow;
}

public sealed record BulkedEventData
{
    public object Entity { get; set; } = null!;
    public object? OriginalValue { get; set; }
}
