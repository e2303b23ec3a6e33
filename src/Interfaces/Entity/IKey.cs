/*
 * Exposes a string Key that can be both read and set.
 */
namespace dalrimex.Core.Interfaces.Entity;

public interface IKey
{
    public string Key { get; set; }
}
