/*
 * Collects entity original values in a two-level concurrent map, keyed first by CLR type and then
 * by EntityState, with a FIFO queue of values at each leaf. The outer AddOrUpdate creates or
 * reuses the map for a type and passes the value to the inner AddOrUpdate. The inner one creates
 * or reuses the queue for a state and appends to it. The Enqueue helpers return the queue they
 * filled so they can serve as AddOrUpdate's factory delegates.
 */
using System.Collections.Concurrent;
using dalrimex.Core.Dtos.DomainEvents;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Core.Extensions.Persistence;

internal static class DbContextBaseExtensions
{
    internal static void AddOrUpdate(
        this ConcurrentDictionary<Type,
            ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>>
            entitiesByStateByType,
        Type type,
        EntityState entityState,
        EntityOriginalValue entityOriginalValue)
    {
        // Both delegates return the map they filled because AddOrUpdate stores whatever they
        // return under the type key. For example, two Modified values and one Added value for
        // Order give {Order: {Modified: [v1, v2], Added: [v3]}}.
        entitiesByStateByType.AddOrUpdate(type, _ =>
            {
                var entities = new ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>();
                entities.AddOrUpdate(entityState, entityOriginalValue);
                return entities;
            },
            (_, entitiesByType) =>
            {
                entitiesByType.AddOrUpdate(entityState, entityOriginalValue);
                return entitiesByType;
            });
    }

    internal static void AddOrUpdate(this ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>
        entitiesByType, EntityState entityState, EntityOriginalValue entityOriginalValue)
    {
        // A new state gets a fresh queue holding just this value. A known state gets the value
        // appended to its existing queue, which keeps insertion order.
        entitiesByType.AddOrUpdate(entityState, _ => Enqueue(entityOriginalValue),
            (_, entitiesByState) => Enqueue(entitiesByState, entityOriginalValue));
    }

    private static ConcurrentQueue<EntityOriginalValue> Enqueue(EntityOriginalValue entityOriginalValue)
    {
        return Enqueue(new ConcurrentQueue<EntityOriginalValue>(), entityOriginalValue);
    }

    private static ConcurrentQueue<EntityOriginalValue> Enqueue(ConcurrentQueue<EntityOriginalValue> queue,
        EntityOriginalValue entityOriginalValue)
    {
        queue.Enqueue(entityOriginalValue);
        return queue;
    }
}
