/*
 * Hooks into EF Core saves to stamp audit fields, record audit rows and publish domain events
 * after the save completes. Before saving, it sets creation and modification stamps, calls the
 * synchronization methods of changed ISynchronizable entities that carry no events yet, and
 * snapshots the entries holding events along with their audit entries. After saving, it writes
 * those audit entries through a separate AuditDbContext. It then publishes each entity's own
 * events and finally one bulk event per entity type and state. The snapshots and bulk queues are
 * instance fields: they carry data from the saving hook to the saved hook, and the next save
 * replaces them.
 */
using dalrimex.Core.Audit;
using dalrimex.Core.Dtos.DomainEvents;
using dalrimex.Core.Extensions;
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Interfaces.Entity;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace dalrimex.Core.Interceptors;

public sealed class AuditableSaveChangesInterceptor : SaveChangesInterceptor
{
    private readonly ILogger<AuditableSaveChangesInterceptor> _logger;
    private readonly IDomainEventBus _domainEventBus;
    private readonly IDbContextFactory<AuditDbContext> _auditDbContextFactory;
    private readonly string _user;

    /// <summary>
    /// Bulk changes by entity type and state, for the save in progress. It is emptied as each save
    /// begins.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>> _entitiesByStateByType = new();

    /// <summary>
    /// The entries carrying events and their audit entries, taken before the save, while EF still holds
    /// their states and original values and has not detached deleted rows.
    /// </summary>
    private EntityEntry<IEntity>[] _entriesWithEvents = [];
    private List<(EntityEntry<IEntity> Entry, AuditEntry Audit)> _auditEntries = [];

    public AuditableSaveChangesInterceptor(
        ILogger<AuditableSaveChangesInterceptor> logger,
        IDomainEventBus domainEventBus,
        IDbContextFactory<AuditDbContext> auditDbContextFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _logger = logger;
        _domainEventBus = domainEventBus;
        _auditDbContextFactory = auditDbContextFactory;
        // The user is read once, when the interceptor is built. With no HTTP context or no user id
        // the value is "System", and that value is used for every save this instance sees.
        _user = httpContextAccessor.HttpContext?.User.TryGetIdentityUserId()?.ToString() ?? "System";
    }

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        // Order matters here. Stamps are set before audit values are read, so the new
        // LastModifiedAt shows up in the changes. Any events the synchronization calls add to an
        // entity are in place before entries with events are collected.
        if (eventData.Context is not null)
        {
            ManageAuditableEntities(eventData.Context);
            ManageSynchronizableEntities(eventData.Context);
            CollectEntriesWithEvents(eventData.Context);
        }

        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            ManageAuditableEntities(eventData.Context);
            ManageSynchronizableEntities(eventData.Context);
            CollectEntriesWithEvents(eventData.Context);
        }

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(
        SaveChangesCompletedEventData eventData,
        int result)
    {
        if (eventData.Context is not null)
        {
            // The synchronous hook blocks on the async helpers, and the audit rows are written
            // before any event is published.
            InsertAuditEntriesAsync(_auditEntries).AsTask().GetAwaiter().GetResult();
            PublishDomainEventsAsync(_entriesWithEvents).GetAwaiter().GetResult();
        }

        return base.SavedChanges(eventData, result);
    }


    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            // An exception from the audit insert is not caught here. It reaches the caller and no
            // events are published, although the intercepted save has already completed.
            await InsertAuditEntriesAsync(_auditEntries, cancellationToken);
            await PublishDomainEventsAsync(_entriesWithEvents, cancellationToken);
        }

        return await base.SavedChangesAsync(eventData, result, cancellationToken);
    }


    private async ValueTask InsertAuditEntriesAsync(List<(EntityEntry<IEntity> Entry, AuditEntry Audit)> auditEntries, CancellationToken ct = default)
    {
        // A save with no audit entries skips creating the audit context.
        if (auditEntries.Count == 0)
            return;

        // An added row's values are read again after the save, so keys and other values that the
        // database generated are the ones it wrote.
        foreach (var (entry, auditEntry) in auditEntries.Where(a => a.Audit.Action == nameof(EntityState.Added)))
            auditEntry.Changes.ForEach(c => c.CurrentValue = entry.Property(c.PropertyName).CurrentValue?.ToString());

        // A new context from the factory holds the audit rows, so they are saved by their own
        // SaveChanges call rather than the one being intercepted.
        await using var auditDbContext = await _auditDbContextFactory.CreateDbContextAsync(ct);
        auditDbContext.AuditEntries.AddRange(auditEntries.Select(a => a.Audit));
        await auditDbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only entities that carry domain events are audited. A Modified entity with five properties
    /// of which two changed yields two changes, each with old and new text. An Added one lists
    /// every property with no original value, and a Deleted one lists every property with no
    /// current value. An Unchanged one with events is published but gets no audit entry.
    /// </summary>
    private void CollectEntriesWithEvents(DbContext dbContext)
    {
        // One timestamp is shared by every audit entry of this save.
        var utcNow = DateTime.UtcNow;
        _entriesWithEvents = dbContext.ChangeTracker
            .Entries<IEntity>()
            .Where(e => e.Entity.DomainEvents.Count > 0)
            .ToArray();
        _auditEntries = _entriesWithEvents
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => (e, new AuditEntry
            {
                EntityName = e.Entity.GetType().Name,
                Action = e.State.ToString(),
                CreatedAt = utcNow,
                User = _user,
                Changes = e.Properties
                    .Where(p => e.State != EntityState.Modified || p.IsModified)
                    .Select(p => new AuditEntryChanges
                    {
                        PropertyName = p.Metadata.Name,
                        OriginalValue = e.State == EntityState.Added ? null : p.OriginalValue?.ToString(),
                        CurrentValue = e.State == EntityState.Deleted ? null : p.CurrentValue?.ToString()
                    })
                    .ToList()
            }))
            .ToList();
    }

    /// <summary>
    /// Added entities get matching created and modified stamps, and Modified ones get new modified
    /// stamps. Entities in other states are left as they are.
    /// </summary>
    private void ManageAuditableEntities(DbContext dbContext)
    {
        var utcNow = DateTime.UtcNow;

        foreach (var entry in dbContext.ChangeTracker.Entries<IAuditable>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedAt = utcNow;
                    entry.Entity.CreatedBy = _user;
                    entry.Entity.LastModifiedAt = utcNow;
                    entry.Entity.LastModifiedBy = _user;
                    break;

                case EntityState.Modified:
                    // Marking these as unmodified keeps the stored creation stamp out of the
                    // update, even if code changed it on the loaded entity.
                    entry.Property(p => p.CreatedAt).IsModified = false;
                    entry.Property(p => p.CreatedBy).IsModified = false;
                    entry.Entity.LastModifiedAt = utcNow;
                    entry.Entity.LastModifiedBy = _user;
                    break;
            }
        }
    }


    private void ManageSynchronizableEntities(DbContext dbContext)
    {
        // Each save starts with empty bulk queues, so a failed or earlier save leaves nothing to publish.
        _entitiesByStateByType.Clear();
        // Picks changed ISynchronizable entities that have no events of their own, grouped by
        // their runtime type.
        var entitiesByType = dbContext.ChangeTracker
            .Entries<IEntity>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                        && e.Entity.DomainEvents.Count == 0
                        && e.Entity is ISynchronizable)
            .GroupBy(e => e.Entity.GetType())
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var entries in entitiesByType)
        {
            // Two or more changed rows of one type go to the bulk queues, while a single row gets
            // its own call. For example, three added Orders and one modified Customer give an
            // Order/Added bulk queue and one Updated call. A type with one added and one deleted
            // row lands in two queues, so a bulk event can hold just one entity.
            if (entries.Value.Count > 1)
                entries.Value.ForEach(entry => AddToBulkDictionary(entries.Key, entry.State, entry));
            else
                CreateEntityDomainEvent(entries.Value[0]);
        }
    }

    /// <summary>
    /// Modified and deleted entities receive an object built from the tracked original values;
    /// added ones receive nothing.
    /// </summary>
    private static void CreateEntityDomainEvent(EntityEntry<IEntity> entry)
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

            // Not reached through the caller's filter, which passes only Added, Modified or
            // Deleted entries.
            default:
                return;
        }
    }


    private void AddToBulkDictionary(Type type, EntityState entityState, EntityEntry<IEntity> entityEntry)
    {
        // Built during SavingChanges, while the entry still has its pre-save state and original
        // values.
        var entityOriginalValue = new EntityOriginalValue(entityEntry);


        // A known type and state enqueues directly. A known type with a new state gets a new queue
        // through the helper, and a new type gets both levels created.
        if (_entitiesByStateByType.TryGetValue(type, out var entitiesByState))
            if (entitiesByState.TryGetValue(entityState, out var entitiesQueue))
                entitiesQueue.Enqueue(entityOriginalValue);
            else
                entitiesByState.AddOrUpdate(entityState, entityOriginalValue);
        else
            _entitiesByStateByType.AddOrUpdate(type, entityState, entityOriginalValue);
    }

    /// <summary>
    /// Failures in either step are logged rather than thrown, so the save still returns its result.
    /// A failure among the unit events stops the bulk events from being sent.
    /// </summary>
    private async Task PublishDomainEventsAsync(EntityEntry<IEntity>[] entries, CancellationToken ct = default)
    {
        try
        {
            await PublishUnitDomainEventsAsync(entries, ct);

            await PublishBulkDomainEventsAsync(ct);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while publishing domain events.");
        }
    }

    private async Task PublishUnitDomainEventsAsync(EntityEntry<IEntity>[] entries, CancellationToken ct)
    {
        // Each entity's events are copied into an array before its list is cleared below.
        var domainEventsContainingEntries = entries
            .Select(entry => new { entry, domainEvents = entry.Entity.DomainEvents.ToArray() });

        foreach (var item in domainEventsContainingEntries)
        {
            // Clearing before publishing means a failed publish does not leave the events in
            // place, and a later save will not collect them again.
            item.entry.Entity.DomainEvents.Clear();

            foreach (var domainEvent in item.domainEvents)
                await _domainEventBus.Publish(domainEvent, ct);
        }
    }

    private async Task PublishBulkDomainEventsAsync(CancellationToken ct)
    {
        // One BulkedEvent is published per entity type and state pair present in the queues.
        foreach (var entitiesByStateByType in _entitiesByStateByType)
        {
            foreach (var entitiesByState in entitiesByStateByType.Value)
            {
                var bulkEvent = new BulkedEvent
                {
                    EntityType = entitiesByStateByType.Key,
                    EntityState = entitiesByState.Key,
                    Data = ToBulkEventData(entitiesByState.Value)
                };

                await _domainEventBus.Publish(bulkEvent, ct);

            }
        }
    }

    private static List<BulkedEventData> ToBulkEventData(ConcurrentQueue<EntityOriginalValue> entities)
    {
        var bulkEventData = new List<BulkedEventData>();

        // Draining the queue empties it, so each queued entity is published only once.
        while (entities.TryDequeue(out var entity))
            bulkEventData.Add(
                new BulkedEventData
                {
                    Entity = entity.Entity,
                    OriginalValue = entity.OriginalValue
                });

        return bulkEventData;
    }
}


/// <summary>
/// Creates the two dictionary levels and the queue on demand, so a type or state comes into being
/// with its first entity.
/// </summary>
internal static class AuditableSaveChangesInterceptorHelpers
{
    internal static void AddOrUpdate(
            this ConcurrentDictionary<Type, ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>> entitiesByStateByType,
            Type type,
            EntityState entityState,
            EntityOriginalValue entityOriginalValue)
    {
        // The add factory creates a state dictionary holding this entity, and the update factory
        // adds the entity to the existing one.
        entitiesByStateByType
            .AddOrUpdate(type, _ =>
                {
                    var entitiesByType = new ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>>();

                    AddOrUpdate(entitiesByType, entityState, entityOriginalValue);

                    return entitiesByType;
                },
                (_, entitiesByType) =>
                {
                    AddOrUpdate(entitiesByType, entityState, entityOriginalValue);

                    return entitiesByType;
                });
    }

    internal static void AddOrUpdate(
        this ConcurrentDictionary<EntityState, ConcurrentQueue<EntityOriginalValue>> entitiesByType,
        EntityState entityState,
        EntityOriginalValue entityOriginalValue)
    {
        // The same pattern one level down: a new state gets a fresh queue, and an existing one
        // gets the entity appended.
        entitiesByType
            .AddOrUpdate(entityState, _ => Enqueue(entityOriginalValue),
                (_, entitiesByState) => Enqueue(entitiesByState, entityOriginalValue));
    }

    private static ConcurrentQueue<EntityOriginalValue> Enqueue(EntityOriginalValue entityOriginalValue)
        => Enqueue(new ConcurrentQueue<EntityOriginalValue>(), entityOriginalValue);

    /// <summary>
    /// Returns the queue it was given, so it can serve as AddOrUpdate's result.
    /// </summary>
    private static ConcurrentQueue<EntityOriginalValue> Enqueue(
        ConcurrentQueue<EntityOriginalValue> queue,
        EntityOriginalValue entityOriginalValue)
    {
        queue.Enqueue(entityOriginalValue);

        return queue;
    }
}
