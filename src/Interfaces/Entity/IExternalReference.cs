/*
 * Exposes an optional external reference string, which may be null.
 */
namespace dalrimex.Core.Interfaces.Entity;

public interface IExternalReference
{
    string? ExternalReference { get; set; }
}
