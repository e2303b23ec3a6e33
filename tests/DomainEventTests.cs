/*
 * Tests the two save paths that stamp audit fields and publish domain events: ShopContext through
 * DbContextBase, and PlainContext through AuditableSaveChangesInterceptor, which also writes audit
 * entries to a separate database. Item raises ItemChanged from its Created, Updated and Deleted
 * hooks. EventSink collects every published ItemChanged and BulkedEvent into a per-flow list that
 * Provider resets. Each test works on its own fresh PostgreSQL database from
 * Services.FreshDatabase.
 */
using System.Security.Claims;
using dalrimex.Core.Audit;
using dalrimex.Core.Base;
using dalrimex.Core.Base.DomainEvent;
using dalrimex.Core.Domain;
using dalrimex.Core.Dtos.DomainEvents;
using dalrimex.Core.Extensions.Persistence;
using dalrimex.Core.Helpers;
using dalrimex.Core.Interceptors;
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Interfaces.Entity;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace dalrimex.Core.Tests;

/// <summary>
/// Updated and Deleted get the entity's original values, so renaming pen to ink and then deleting
/// gives pen Modified and ink Deleted.
/// </summary>
public class Item : Entity, IAuditable, ISynchronizable
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public DateTime LastModifiedAt { get; set; }
    public void Created() => AddDomainEvent(new ItemChanged(Name, EntityState.Added));
    public void Updated(object originalValue) => AddDomainEvent(new ItemChanged(((Item)originalValue).Name, EntityState.Modified));
    public void Deleted(object originalValue) => AddDomainEvent(new ItemChanged(((Item)originalValue).Name, EntityState.Deleted));
}

public record ItemChanged(string OriginalName, EntityState State) : DomainEventBase;

public class EventSink : INotificationHandler<ItemChanged>, INotificationHandler<BulkedEvent>
{
    /// <summary>
    /// Handlers are built by the container, so a static list is how the tests see what was
    /// published, and AsyncLocal keeps each test's list apart when tests run in parallel.
    /// </summary>
    public static readonly AsyncLocal<List<IDomainEvent>> Events = new();
    public Task Handle(ItemChanged notification, CancellationToken cancellationToken) => Add(notification);
    public Task Handle(BulkedEvent notification, CancellationToken cancellationToken) => Add(notification);
    /// <summary>
    /// Value! relies on Provider having set a list in the same async flow before anything is
    /// published.
    /// </summary>
    private static Task Add(IDomainEvent e) { Events.Value!.Add(e); return Task.CompletedTask; }
}

public class ShopContext(DbContextOptions options, IDomainEventBus bus, IHttpContextAccessor http) : DbContextBase(options, bus, http)
{
    public DbSet<Item> Items => Set<Item>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Item>(b =>
        {
            b.Ignore(x => x.DomainEvents);
            // The unique index lets the first test provoke a duplicate-key failure.
            b.HasIndex(x => x.Name).IsUnique();
            b.AddAuditableProperties();
        });
        modelBuilder.ApplyPostgresNamingConventions();
    }
}

public class PlainContext(DbContextOptions<PlainContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<Item>(b => { b.Ignore(x => x.DomainEvents); b.Property(x => x.Id).HasDefaultValueSql("gen_random_uuid()"); });
}

public class DomainEventTests
{
    private static ServiceProvider Provider(Action<IServiceCollection> configure)
    {
        // The list is reset first, and the AsyncLocal value set here flows into the test's later
        // awaits.
        EventSink.Events.Value = [];
        var services = new ServiceCollection().AddLogging().AddHttpContextAccessor();
        ProgramHelpers.AddCQRS(services, [typeof(DomainEventTests)]);
        configure(services);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task DbContextBase_stamps_rows_and_publishes_their_events_after_the_save()
    {
        var database = Services.FreshDatabase("events_base");
        await using var provider = Provider(s => s.AddDbContext<ShopContext>(o => o.UseNpgsql(database.BuildDataSource(b => b.EnableJson()))));
        var db = provider.GetRequiredService<ShopContext>();
        await db.Database.EnsureCreatedAsync();
        await db.ReloadPostgresTypes();
        var events = EventSink.Events.Value!;

        var item = new Item { Name = "pen" };
        db.Items.Add(item);
        await db.SaveChangesAsync();
        // There is no HttpContext yet, so both stamps fall back to System.
        Assert.Equal(("System", "System"), (item.CreatedBy, item.LastModifiedBy));

        var user = Guid.NewGuid();
        // From now on the user's NameIdentifier claim is the stamp for LastModifiedBy.
        provider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.ToString())]))
        };
        item.Name = "ink";
        item.CreatedBy = "someone";
        await db.SaveChangesAsync();
        db.Items.Remove(item);
        await db.SaveChangesAsync();
        Assert.Equal(["pen Added", "pen Modified", "ink Deleted"], events.Cast<ItemChanged>().Select(e => $"{e.OriginalName} {e.State}"));
        Assert.Equal(user.ToString(), item.LastModifiedBy);

        events.Clear();
        // Three rows of one type in one save give a single BulkedEvent holding all three, rather
        // than three ItemChanged events.
        db.Items.AddRange(new Item { Name = "a" }, new Item { Name = "b" }, new Item { Name = "c" });
        await db.SaveChangesAsync();
        var bulk = Assert.IsType<BulkedEvent>(Assert.Single(events));
        Assert.Equal((typeof(Item), EntityState.Added, 3), (bulk.EntityType, bulk.EntityState, bulk.Data.Count));

        db.Items.Add(new Item { Name = "quiet" });
        // The row is saved but nothing is published, so the bulk event stays the only one.
        await db.SaveChangesAsync(o => o.RaiseDomainEvents = false);
        Assert.Single(events);

        db.Items.Add(new Item { Name = "sync" });
        // The synchronous save publishes as well.
        db.SaveChanges();
        Assert.Equal("sync Added", events[^1] is ItemChanged e ? $"{e.OriginalName} {e.State}" : null);

        db.Items.Add(new Item { Name = "a" });
        // The unique index on name fails, and the save surfaces it as an ArgumentException
        // carrying PostgreSQL's detail with the snake_case column name.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => db.SaveChangesAsync());
        Assert.Equal("Key (name)=(a) already exists.", error.Message);
    }

    [Fact]
    public async Task Creation_stamp_survives_an_update_and_column_defaults_and_snake_case_names_hold_in_the_database()
    {
        var database = Services.FreshDatabase("events_stamp");
        await using var provider = Provider(s => s.AddDbContext<ShopContext>(o => o.UseNpgsql(database)));
        var db = provider.GetRequiredService<ShopContext>();
        await db.Database.EnsureCreatedAsync();
        var item = new Item { Name = "pen" };
        db.Items.Add(item);
        await db.SaveChangesAsync();
        var created = item.CreatedAt;
        item.Name = "ink";
        // This change to CreatedAt is dropped on update, and the database keeps the first stamp.
        item.CreatedAt = DateTime.UtcNow.AddYears(1);
        await db.SaveChangesAsync();

        // The 1 ms tolerance is there because PostgreSQL keeps microseconds while DateTime holds
        // 100 ns ticks, so the value read back can lose its sub-microsecond part.
        Assert.Equal(created, (DateTime)Services.Scalar(database, "SELECT created_at FROM items")!, TimeSpan.FromMilliseconds(1));
        Services.Scalar(database, "INSERT INTO items (id, name) VALUES (gen_random_uuid(), 'raw')");
        // The row inserted without audit values gets them from column defaults: System twice and a
        // UTC creation time within the last minute.
        Assert.Equal("System|System|true", Services.Scalar(database,
            "SELECT created_by || '|' || last_modified_by || '|' || (created_at > now() at time zone 'utc' - interval '1 minute') FROM items WHERE name = 'raw'"));
        Assert.Equal("_event_id", "_EventId".ToSnakeCase());
    }

    [Fact]
    public async Task Interceptor_stamps_publishes_every_change_and_writes_audit_entries()
    {
        var database = Services.FreshDatabase("events_interceptor");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(
            [new("ConnectionStrings:AuditDatabase", Services.FreshDatabase("events_audit"))]).Build();
        await using var provider = Provider(s =>
        {
            s.AddAuditDbContext(configuration, typeof(DomainEventTests).Assembly.GetName().Name!);
            s.AddScoped<AuditableSaveChangesInterceptor>();
            // The interceptor is scoped and taken from the provider that builds the context
            // options, so each context gets its own.
            s.AddDbContext<PlainContext>((sp, o) => o.UseNpgsql(database).AddInterceptors(sp.GetRequiredService<AuditableSaveChangesInterceptor>()));
        });
        var audit = provider.GetRequiredService<IDbContextFactory<AuditDbContext>>().CreateDbContext();
        await audit.Database.EnsureCreatedAsync();
        var db = provider.GetRequiredService<PlainContext>();
        await db.Database.EnsureCreatedAsync();
        var events = EventSink.Events.Value!;

        var item = new Item { Name = "pen" };
        db.Items.Add(item);
        await db.SaveChangesAsync();
        item.Name = "ink";
        db.SaveChanges();
        db.Items.Remove(item);
        await db.SaveChangesAsync();
        db.Items.AddRange(new Item { Name = "a" }, new Item { Name = "b" });
        await db.SaveChangesAsync();

        // No HttpContext is set in this test, so both stamps are System.
        Assert.Equal(("System", "System"), (item.CreatedBy, item.LastModifiedBy));
        Assert.Equal(["pen Added", "pen Modified", "ink Deleted"], events.OfType<ItemChanged>().Select(e => $"{e.OriginalName} {e.State}"));
        // Two added rows in one save already make a BulkedEvent.
        Assert.Equal(2, Assert.IsType<BulkedEvent>(events[^1]).Data.Count);

        var entries = await audit.AuditEntries.OrderBy(e => e.CreatedAt).ToListAsync();
        // There are only three entries, because the bulk save of a and b wrote none.
        Assert.Equal(["Added", "Modified", "Deleted"], entries.Select(e => e.Action));
        Assert.All(entries, e => Assert.Equal(("Item", "System"), (e.EntityName, e.User)));
        Assert.Contains(entries[0].Changes, c => c is { PropertyName: "Name", OriginalValue: null, CurrentValue: "pen" });
        // Key values are stored as strings in the changes.
        Assert.Equal(item.Id.ToString(), Assert.Single(entries[0].Changes, c => c.PropertyName == "Id").CurrentValue);
        var modified = Assert.Single(entries[1].Changes, c => c.PropertyName == "Name");
        Assert.Equal(("pen", "ink"), (modified.OriginalValue, modified.CurrentValue));
        Assert.Contains(entries[2].Changes, c => c is { PropertyName: "Name", OriginalValue: "ink", CurrentValue: null });

        // Neither a failed bulk save nor the drained bulk queues of the last save publish anything later.
        db.Items.AddRange(new Item { Name = "x" }, new Item { Name = null! });
        Assert.Throws<DbUpdateException>(() => db.SaveChanges());
        // Clearing drops the failed rows; left tracked, they would be saved again with y.
        db.ChangeTracker.Clear();
        events.Clear();
        db.Items.Add(new Item { Name = "y" });
        await db.SaveChangesAsync();
        Assert.Equal("y Added", Assert.Single(events) is ItemChanged e ? $"{e.OriginalName} {e.State}" : null);
    }

}
