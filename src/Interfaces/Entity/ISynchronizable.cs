/*
 * Hooks for creation, update and deletion; update and deletion also receive the original value.
 */
namespace dalrimex.Core.Interfaces.Entity;

public interface ISynchronizable
{
    void Created();
    void Updated(object originalValue);
    void Deleted(object originalValue);
}
