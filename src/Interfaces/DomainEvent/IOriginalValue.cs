/*
 * Exposes a settable, untyped original value held as an object.
 */
namespace dalrimex.Core.Interfaces.DomainEvent;

public interface IOriginalValue
{
    object OriginalValue { get; set; }
}
