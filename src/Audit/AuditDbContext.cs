/*
 * Maps audit records to one PostgreSQL table through EF Core. Each AuditEntry becomes a row keyed
 * by a UUID that the database generates, and its list of property changes is stored in a JSON
 * column of that same row rather than in a separate table.
 */
using dalrimex.Core.Extensions.Persistence;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Core.Audit;

/// <summary>
/// The save interceptor reaches this context through a context factory, apart from the context
/// whose saves it intercepts.
/// </summary>
public class AuditDbContext(DbContextOptions<AuditDbContext> options) : DbContext(options)
{
    public DbSet<AuditEntry> AuditEntries { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Enable the UUID extension
        modelBuilder.HasPostgresExtension("uuid-ossp");

        modelBuilder.Entity<AuditEntry>(builder =>
        {
            // The table name comes from the class name, in the public schema. The naming
            // conventions at the end are applied after these explicit names are set.
            builder.ToTable(nameof(AuditEntry), "public");

            builder.HasKey(x => x.Id);

            // Add indexes
            builder.HasIndex(x => x.EntityName);
            builder.HasIndex(x => x.CreatedAt);

            // Add UUID generation as a default value
            builder.Property(x => x.Id)
                .HasDefaultValueSql("uuid_generate_v4()")
                .HasColumnName(nameof(AuditEntry.Id));  // Use entity property name as column name

            // Configure other required fields
            builder.Property(x => x.EntityName).IsRequired().HasColumnName(nameof(AuditEntry.EntityName));
            builder.Property(x => x.Action).IsRequired().HasColumnName(nameof(AuditEntry.Action));
            builder.Property(x => x.CreatedAt).IsRequired().HasColumnName(nameof(AuditEntry.CreatedAt));
            builder.Property(x => x.User).IsRequired().HasColumnName(nameof(AuditEntry.User));

            // Configure Changes as owned JSON
            builder.OwnsMany(x => x.Changes, ownedNavigationBuilder => { ownedNavigationBuilder.ToJson("changes"); });

        });

        modelBuilder.ApplyPostgresNamingConventions();
    }
}


/// <summary>
/// The interceptor writes one row per added, modified or deleted entity that carries events, and
/// fills every field except Id.
/// </summary>
public sealed class AuditEntry
{
    public Guid Id { get; set; }  // PostgreSQL will generate this automatically
    public required string EntityName { get; set; }
    public required string Action { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string User { get; set; }
    public List<AuditEntryChanges> Changes { get; set; } = [];
}
