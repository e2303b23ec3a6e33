/*
 * Declares a deep-copy contract, and the covariant T lets a clone be returned as a base type.
 */
namespace dalrimex.Core.Interfaces;

public interface ICloneable<out T> where T : class
{
    T DeepClone();
}
