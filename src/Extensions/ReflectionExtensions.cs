/*
 * Gathers the public instance properties of an interface together with those of every interface it
 * extends. A property that appears with the same name and type on more than one of them is counted
 * once.
 */
using System.Collections;
using System.Reflection;

namespace dalrimex.Core.Extensions;

public static class ReflectionExtensions
{
    public static PropertyInfo[] GetAllInterfaceProperties(this Type interfaceType)
    {
        if (!interfaceType.IsInterface)
        {
            throw new ArgumentException("The provided type must be an interface.", nameof(interfaceType));
        }

        // The set is keyed by name and type. If IA and IB both declare Guid Id, only the first one
        // added is kept, which is the current interface's own.
        var properties = new HashSet<PropertyInfo>(PropertyInfoComparer.Instance);


        // Get properties from the current interface
        var currentProperties = interfaceType.GetProperties(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);


        foreach (var prop in currentProperties)
        {
            properties.Add(prop);
        }

        // Get properties from base interfaces
        var baseInterfaces = interfaceType.GetInterfaces();


        foreach (var baseInterface in baseInterfaces)
        {
            // GetInterfaces already lists indirect base interfaces, so the recursion revisits some
            // of them, and the set drops the repeats.
            var baseProperties = GetAllInterfaceProperties(baseInterface);


            foreach (var prop in baseProperties)
            {
                properties.Add(prop);
            }
        }

        return properties.ToArray();
    }

    private sealed class PropertyInfoComparer : IEqualityComparer<PropertyInfo>
    {
        public static readonly PropertyInfoComparer Instance = new();
        public bool Equals(PropertyInfo? x, PropertyInfo? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;
            // The same name with different types, such as int Id and Guid Id, counts as two
            // properties.
            return x.Name == y.Name && x.PropertyType == y.PropertyType;
        }
        public int GetHashCode(PropertyInfo obj)
            => HashCode.Combine(obj.Name, obj.PropertyType);
    }
}
