/*
 * Stamps audit fields on tracked entities and publishes domain events around every save. Each save
 * path first stamps auditable entries, then, when a dispatcher is present, snapshots domain-event
 * work from the change tracker before EF Core writes, because accepting changes afterwards resets
 * states and original values. Entity types with a single changed synchronizable entry raise their
 * own events, while types with several are collected per state for bulk events. Once the database
 * write returns, per-entity events are published first, then one bulk event per type and state.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using dalrimex.Core.Dtos.DomainEvents;
using dalrimex.Core.Extensions;
using dalrimex.Core.Extensions.Persistence;
using dalrimex.Core.Helpers;
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Interfaces.Entity;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Npgsql;

namespace dalrimex.Core.Base;

public abstract class DbContextBase : DbContext
{
    /// <summary>
    /// When null, no domain events are gathered or published.
    /// </summary>
    private readonly IDomainEventBus? _domainEventDispatcher;
    /// <summary>
    /// When null, or outside a request, audit fields are stamped with the actor "System".
    /// </summary>
    private readonly IHttpContextAccessor? _httpContextAccessor;

    protected DbContextBase(DbContextOptions options) : base(options)
    {
    }

    protected DbContextBase(DbContextOptions options, IDomainEventBus? domainEventDispatcher,
        IHttpContextAccessor? httpContextAccessor) : base(options)
    {
        _domainEventDispatcher = domainEventDispatcher;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Synchronous path: events are gathered whenever a dispatcher exists, with no option to skip
    /// them, and publishing blocks on the async publisher.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        ManageAuditableEntities();
        var entitiesWithDomainEvents = GetEntitiesWithDomainEvents();

        // Events are published only after this call returns.
        var response = PostgresExceptionHelpers.HandlePostgresException(() => base.SaveChanges(acceptAllChangesOnSuccess));
        if (entitiesWithDomainEvents is not null)
            PublishDomainEventAsync(entitiesWithDomainEvents).GetAwaiter().GetResult();
        
        return response;
    }

    /// <summary>
    /// EF Core's base implementation forwards to the bool overload, which is overridden below, so
    /// auditing and domain events still run on this path.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return await PostgresExceptionHelpers.HandlePostgresExceptionAsync(
            () => base.SaveChangesAsync(cancellationToken));
    }

    /// <summary>
    /// Lets callers adjust save options, such as turning off domain events, before delegating to
    /// the private overload.
    /// </summary>
    public async Task<int> SaveChangesAsync(Action<DbContextSaveChangesOptions> configure,
        CancellationToken cancellationToken = default)
    {
        var options = new DbContextSaveChangesOptions();
        configure(options);
        return await SaveChangesAsync(options, cancellationToken);
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        return await SaveChangesAsync(new DbContextSaveChangesOptions { AcceptAllChangesOnSuccess = acceptAllChangesOnSuccess },
            cancellationToken);
    }

    /// <summary>
    /// Shared async path: events are snapshotted only when RaiseDomainEvents is set.
    /// </summary>
    private async Task<int> SaveChangesAsync(DbContextSaveChangesOptions options, CancellationToken cancellationToken = default)
    {
        ManageAuditableEntities();
        var entitiesWithDomainEvents = options.RaiseDomainEvents ? GetEntitiesWithDomainEvents() : null;


        var result = await PostgresExceptionHelpers.HandlePostgresExceptionAsync(() =>
            base.SaveChangesAsync(options.AcceptAllChangesOnSuccess, cancellationToken));

        if (entitiesWithDomainEvents is not null)
            await PublishDomainEventAsync(entitiesWithDomainEvents, cancellationToken);

        return result;
    }

    /// <summary>
    /// One timestamp and actor are taken per save, so every entry in a batch gets identical audit
    /// values.
    /// </summary>
    private void ManageAuditableEntities()
    {
        var utcNow = DateTime.UtcNow;
        var actor = _httpContextAccessor?.HttpContext?.User.TryGetIdentityUserId();
        var actorId = actor != null ? actor.ToString() : "System";

        foreach (var entry in ChangeTracker.Entries<IAuditable>())
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedAt = utcNow;
                    entry.Entity.CreatedBy = actorId;
                    entry.Entity.LastModifiedAt = utcNow;
                    entry.Entity.LastModifiedBy = actorId;
                    break;

                case EntityState.Modified:
                    // Keeps the creation stamps out of the UPDATE, so a modified entity carrying
                    // changed or default CreatedAt/CreatedBy values cannot overwrite the stored
                    // ones.
                    entry.Property(nameof(IAuditable.CreatedAt)).IsModified = false;
                    entry.Property(nameof(IAuditable.CreatedBy)).IsModified = false;
                    entry.Entity.LastModifiedAt = utcNow;
                    entry.Entity.LastModifiedBy = actorId;
                    break;
            }
    }

    /// <summary>
    /// Snapshot taken before saving: entries that carry events, and bulk original values grouped by
    /// runtime type and then by state.
    /// </summary>
    private sealed class DomainEventsResult
    {
        public required EntityEntry<IEntity>[] Entities { get; init; }
        public required ConcurrentDictionary<Type, ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>> EntitiesByStateByType { get; init; }
    }
    
    /// <summary>
    /// Used when a type has only one changed entry; calls the entity's Created, Updated or Deleted
    /// hook, passing an object built from its pre-save values for updates and deletes, and ignores
    /// other states.
    /// </summary>
    private static void GetSingleEntityByTypeWithDomainEvents(EntityEntry<IEntity> entry)
    {

        switch (entry.State)
        {
            case EntityState.Added:
                ((ISynchronizable)entry.Entity).Created();
                break;

            case EntityState.Modified:
                ((ISynchronizable)entry.Entity).Updated(entry.OriginalValues.ToObject());
                break;

            case EntityState.Deleted:
                ((ISynchronizable)entry.Entity).Deleted(entry.OriginalValues.ToObject());
                break;
            
            default:
                break;
        }
    }
    
    private DomainEventsResult? GetEntitiesWithDomainEvents()
    {
        if (_domainEventDispatcher == null) return null;

        // Materialized once so grouping and the unit event list work from the same entries and
        // their pre-save states.
        var entities = ChangeTracker.Entries<IEntity>().ToArray();

        // Candidates are changed ISynchronizable entities with no events queued yet; entities that
        // already hold events go only through the unit path.
        var entitiesByType = entities
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted && e.Entity.DomainEvents.Count == 0 && e.Entity is ISynchronizable)
            .GroupBy(e => e.Entity.GetType())
            .ToDictionary(g => g.Key, g => g.ToList());

        var entitiesByStateByType = new ConcurrentDictionary<Type, ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>>();
        // Example: two modified Orders and one added Customer put both Orders in the
        // Order/Modified queue for a bulk event, while the Customer gets its Created hook called.
        foreach (var entries in entitiesByType)
            if (entries.Value.Count > 1)
                entries.Value.ForEach(entry => AddToBulkDictionary(entitiesByStateByType, entries.Key, entry.State, entry));
            else
                GetSingleEntityByTypeWithDomainEvents(entries.Value[0]);

        return new DomainEventsResult
        {
            Entities = entities.Where(e => e.Entity.DomainEvents.Count > 0).OrderBy(x => x.State).ToArray(),
            EntitiesByStateByType = entitiesByStateByType
        };
    }

    private static void AddToBulkDictionary(ConcurrentDictionary<Type, ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>> entitiesByStateByType, Type type, EntityState entityState, EntityEntry<IEntity> entityEntry)
    {
        // Built before the save, while the entry still holds its pre-save state.
        var entityOriginalValue = new EntityOriginalValue(entityEntry);

        // Appends to an existing type/state queue; a missing state or missing type is handed to
        // the AddOrUpdate extension overloads.
        if (entitiesByStateByType.TryGetValue(type, out var byStateEntities))
        {
            if (byStateEntities.TryGetValue(entityState, out var entityOriginalValues))
                entityOriginalValues.Enqueue(entityOriginalValue);
            else
                byStateEntities.AddOrUpdate(entityState, entityOriginalValue);
        }
        else
            entitiesByStateByType.AddOrUpdate(type, entityState, entityOriginalValue);
    }

    private async Task PublishDomainEventAsync(DomainEventsResult result,
        CancellationToken cancellationToken = default)
    {
        // The result is only built when a dispatcher exists, so this mirrors that check.
        if (_domainEventDispatcher == null) return;

        // Unit events go out before bulk events, and each publish is awaited in turn.
        await PublishUnitDomainEventAsync(result, cancellationToken);
        await PublishBulkDomainEventAsync(result, cancellationToken);
    }

    private async Task PublishUnitDomainEventAsync(DomainEventsResult result, CancellationToken cancellationToken)
    {
        // Events are copied to arrays first so each entity's list can be cleared before its events
        // are published, and a later save does not send them again.
        var entriesWithEvents = result.Entities
            .Select(entry => (entry, domainEvents: entry.Entity.DomainEvents.ToArray())).ToArray();
        foreach (var (entry, domainEvents) in entriesWithEvents)
        {
            entry.Entity.DomainEvents.Clear();
            foreach (var eventData in domainEvents)
                await _domainEventDispatcher!.Publish(eventData, cancellationToken);
        }
    }

    private async Task PublishBulkDomainEventAsync(DomainEventsResult result, CancellationToken cancellationToken)
    {
        foreach (var entitiesByState in result.EntitiesByStateByType)
        foreach (var entityOriginalValues in entitiesByState.Value)
        {
            // One bulk event per entity type and state, for example Order/Modified carrying two
            // data items.
            var bulkEvent = new BulkedEvent
            {
                EntityType = entitiesByState.Key,
                EntityState = entityOriginalValues.Key,
                Data = ToBulkEventData(entityOriginalValues.Value)
            };
            await _domainEventDispatcher!.Publish(bulkEvent, cancellationToken);
        }
    }

    /// <summary>
    /// Drains the queue, so a result's bulk data can be published only once.
    /// </summary>
    private static List<BulkedEventData> ToBulkEventData(ConcurrentQueue<EntityOriginalValue> entities)
    {
        List<BulkedEventData> bulkedEventData = new();
        while (entities.TryDequeue(out var entity))
            bulkedEventData.Add(new BulkedEventData
            {
                Entity = entity.Entity,
                OriginalValue = entity.OriginalValue
            });
        
        return bulkedEventData;
    }
}
