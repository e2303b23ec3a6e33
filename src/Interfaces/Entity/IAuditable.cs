/*
 * Records who created and last modified an entity and when, plus a default user name constant,
 * "System".
 */
using System;

namespace dalrimex.Core.Interfaces.Entity;

public interface IAuditable
{
    public const string DefaultUser = "System";
    public string CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public string LastModifiedBy { get; set; }
    public DateTime LastModifiedAt { get; set; }
}
