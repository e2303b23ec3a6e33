/*
 * Base for entities that record creator, last modifier and their UTC times, plus domain events.
 */
using dalrimex.Core.Interfaces.Entity;

namespace dalrimex.Core.Domain;

public abstract class AuditableEntity : Entity, IAuditableEntity
{
    public Guid CreatedBy { get; set; }

    public DateTime CreatedUtc { get; set; }

    public Guid LastModifiedBy { get; set; }

    public DateTime LastModifiedUtc { get; set; }
}
