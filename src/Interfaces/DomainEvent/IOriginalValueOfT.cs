/*
 * Lets an implementer carry a settable original value typed as T.
 */
namespace dalrimex.Core.Interfaces.DomainEvent;

public interface IOriginalValue<T> {
    T OriginalValue { get; set; }
}
