/*
 * Audit contract for creator, last modifier and UTC times; CreatedUtc is read-only here.
 */
namespace dalrimex.Core.Interfaces.Entity;

public interface IAuditableEntity
{
    public Guid CreatedBy { get; set; }

    public DateTime CreatedUtc { get; }

    public Guid LastModifiedBy { get; set; }

    public DateTime LastModifiedUtc { get; set; }
}
