/*
 * Holds two save switches, RaiseDomainEvents and AcceptAllChangesOnSuccess, both true by default.
 */
namespace dalrimex.Core.Base;

public sealed class DbContextSaveChangesOptions
{
    public bool RaiseDomainEvents { get; set; } = true;
    
    public bool AcceptAllChangesOnSuccess { get; set; } = true;
}
