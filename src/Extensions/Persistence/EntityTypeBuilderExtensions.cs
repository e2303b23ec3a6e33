/*
 * Maps the four audit properties of an IAuditable entity to fixed column names, all required and
 * with database-side defaults. The creation columns are set to be ignored after the first save, so
 * EF Core leaves them out of updates. The last-modified columns stay writable on every save.
 */
using dalrimex.Core.Interfaces.Entity;

namespace dalrimex.Core.Extensions.Persistence;

using NodaTime;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public static class EntityTypeBuilderExtensions
{
    private struct Columns
    {
        public const string CreatedAt = "CreatedAt";
        public const string CreatedBy = "CreatedBy";
        public const string LastModifiedAt = "LastModifiedAt";
        public const string LastModifiedBy = "LastModifiedBy";
    }



    public static void AddAuditableProperties<TEntity>(this EntityTypeBuilder<TEntity> builder)
        where TEntity : class, IAuditable
    {
        // This PostgreSQL expression fills the current UTC time whenever an insert supplies no
        // value.
        builder.Property(t => t.CreatedAt).IsRequired()
            .HasColumnName(Columns.CreatedAt)
            .HasDefaultValueSql("now() at time zone 'utc'")
            .Metadata.SetAfterSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);

        // "System" stands in as the author whenever no user is supplied on insert.
        builder.Property(t => t.CreatedBy).IsRequired()
            .HasColumnName(Columns.CreatedBy)
            .HasDefaultValue("System")
            .Metadata.SetAfterSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);

        builder.Property(t => t.LastModifiedAt).IsRequired()
            .HasColumnName(Columns.LastModifiedAt)
            .HasDefaultValueSql("now() at time zone 'utc'");

        builder.Property(t => t.LastModifiedBy).IsRequired()
            .HasColumnName(Columns.LastModifiedBy)
            .HasDefaultValue("System");
    }
}
