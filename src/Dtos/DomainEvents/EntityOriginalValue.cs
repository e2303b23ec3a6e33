/*
 * Captures a tracked entity and a snapshot of its original property values, taken at construction.
 * Added entities get null because they have no earlier stored state.
 */
using dalrimex.Core.Interfaces.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace dalrimex.Core.Dtos.DomainEvents;

internal sealed record EntityOriginalValue
{
    public EntityOriginalValue(EntityEntry<IEntity> entry)
    {
        Entity = entry.Entity;
        OriginalValue = entry.State != EntityState.Added 
            ? entry.OriginalValues.ToObject() 
            : null;
    }

    public IEntity Entity { get; init; } = null!;

    public object? OriginalValue { get; init; }
}
