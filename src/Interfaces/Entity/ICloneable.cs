/*
 * Produces a deep copy typed as T; T is covariant and must be a class.
 */
using System;

namespace dalrimex.Core.Interfaces.Entity;

public interface ICloneable<out T> where T : class
{
    T DeepClone();
}
