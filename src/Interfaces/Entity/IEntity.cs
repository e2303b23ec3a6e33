/*
 * Entities carry a list of domain events that EF Core does not map, because of NotMapped.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using dalrimex.Core.Interfaces.DomainEvent;

namespace dalrimex.Core.Interfaces.Entity;

public interface IEntity
{
    [NotMapped]
    List<IDomainEvent> DomainEvents { get; init; }
}
