using System.Reflection;
using dalrimex.Sieve.Attributes;
using Microsoft.EntityFrameworkCore.Metadata;

namespace dalrimex.Sieve.Helpers;

public static class FilterDefinitionsHelpers
{
    /// <summary>
    /// The attributes of the custom filter methods that filter the entity's CLR type, that is whose first
    /// parameter is an IQueryable of it.
    /// </summary>
    public static IEnumerable<CustomFilterAttribute> GetMethodDefinitionsByEntityType(Type customFilterType, IEntityType entityType)
    {
        var queryableType = typeof(IQueryable<>).MakeGenericType(entityType.ClrType);
        return customFilterType.GetMethods()
            .Where(m => m.GetParameters().FirstOrDefault()?.ParameterType == queryableType)
            .Select(m => m.GetCustomAttribute<CustomFilterAttribute>())
            .OfType<CustomFilterAttribute>();
    }
}
