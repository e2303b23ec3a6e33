/*
 * Describes the EF Core model for clients: each entity type whose CLR type is not generic becomes
 * a definition with its property names and types, optional custom filter fields, navigation names
 * and a route resource. A concrete handler implements the abstract Handle and can delegate to the
 * protected overload, passing exclusions. Resources come from the query's two dictionaries: either
 * a local controller action resolved through routing attributes, or a route to another
 * microservice marked external. All work is synchronous, so the returned Task is already
 * completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using dalrimex.CQRS.Base.Query;
using dalrimex.Sieve.Attributes;
using dalrimex.Sieve.Helpers;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Sieve.Extensions;

namespace dalrimex.Core.Application.Queries;

public static class MicroserviceGetDefinitions
{
    /// <summary>
    /// TableResources is checked before TablesOtherMicroservices, so a type present in both gets
    /// the local controller route.
    /// </summary>
    public abstract record Query : QueryBase<List<EntityDefinitionsDto>>
    {
        /// <summary>
        /// Key as Entity CLR Type, value as tuple containing Controller Type and the controller's action name
        /// </summary>
        public required IDictionary<Type, (Type ControllerType, string Action)> TableResources { get; set; } =
            new Dictionary<Type, (Type ControllerType, string Action)>();

        /// <summary>
        /// Key as Entity CLR Type, value as the other microservice's route from root
        /// </summary>
        public required IDictionary<Type, string> TablesOtherMicroservices { get; set; } =
            new Dictionary<Type, string>();
    }

    public abstract class Handler<TQuery> : IRequestHandler<TQuery, List<EntityDefinitionsDto>>
        where TQuery : Query
    {
        /// <summary>
        /// Captured once from the context in the constructor and read by every Handle call.
        /// </summary>
        protected readonly IModel Model;

        protected Handler(DbContext dbContext)
        {
            Model = dbContext.Model;
        }

        public abstract Task<List<EntityDefinitionsDto>> Handle(TQuery request,
            CancellationToken cancellationToken);

        /// <summary>
        /// An endpoint can just call this method to handle the process.
        /// </summary>
        /// <param name="request">MediatR request.</param>
        /// <param name="excludedSchemas">Enumerable of excluded schemas. This method may be called inside a handler that is inside an assembly,
        /// which excludes particular schemas itself, for which you do not want to specify them here.</param>
        /// <param name="excludedTables">Enumerable of excluded tables, specified by Type.</param>
        /// <param name="excludedForeignKeys">List of excluded FK entities.</param>
        /// <param name="sieveCustomFilterType">Implementation type of ISieveCustomFilterMethods, if there's any.</param>
        protected Task<List<EntityDefinitionsDto>> Handle(TQuery request,
            IEnumerable<string>? excludedSchemas = null,
            IEnumerable<Type>? excludedTables = null,
            ICollection<Type>? excludedForeignKeys = null,
            Type? sieveCustomFilterType = null)
        {
            List<EntityDefinitionsDto> definitions = new();

            // Generic CLR types are skipped, so the output only lists entities backed by a
            // non-generic class.
            IEnumerable<IEntityType> dbSets = Model.GetEntityTypes().Where(x => !x.ClrType.IsGenericType);

            // The Where filters are deferred, so each exclusion list is enumerated per entity
            // during the foreach loop; an entity with no schema yields null, which only matches a
            // null entry.
            if (excludedSchemas is not null)
                dbSets = dbSets.Where(x => !excludedSchemas.Contains(x.GetSchema()!));
            if (excludedTables is not null)
                dbSets = dbSets.Where(x => !excludedTables.Contains(x.ClrType));

            foreach (var entityType in dbSets)
            {
                definitions.Add(GetEntityDefinitions(entityType, request, excludedForeignKeys, sieveCustomFilterType));
            }

            return Task.FromResult(definitions);
        }

        private static EntityDefinitionsDto GetEntityDefinitions(IEntityType entityType, Query request,
            IEnumerable<Type>? excludedForeignKeys, Type? sieveCustomFilterType)
        {
            EntityDefinitionsDto entityDefinitions = new()
            {
                Name = entityType.ClrType.Name
            };

            entityDefinitions.Fields.AddRange(GetFields(entityType));
            // Custom filter fields are appended after the real properties with no de-duplication,
            // so a filter key equal to a property name appears twice.
            entityDefinitions.Fields.AddRange(GetCustomFilters(entityType, sieveCustomFilterType));

            entityDefinitions.ForeignKeys.AddRange(GetForeignKeys(entityType, excludedForeignKeys));

            AddResources(entityType, request, entityDefinitions);

            return entityDefinitions;
        }
        
        private static IEnumerable<FieldDto> GetFields(IEntityType entityType)
        {
            return entityType.GetProperties()
                .Select(property =>
                {
                    FieldDto fieldDto = new()
                    {
                        Key = property.Name
                    };

                    MapFieldDtoType(fieldDto, property.ClrType);
                    
                    return fieldDto;
                });
        }
        
        private static IEnumerable<FieldDto> GetCustomFilters(IEntityType entityType, Type? sieveCustomFilterType)
        {
            if (sieveCustomFilterType is null)
                return Array.Empty<FieldDto>();
                
            return
                FilterDefinitionsHelpers.GetMethodDefinitionsByEntityType(sieveCustomFilterType, entityType)
                .Select(FieldDto (attribute) =>
                {
                    FieldDto fieldDto = new()
                    {
                        Key = attribute.Key
                    };
                    
                    MapFieldDtoType(fieldDto, attribute.Type);
                    
                    return fieldDto;
                });
        }

        /// <summary>
        /// Example: int? is a value type whose underlying type gives "Int32"; an enum Status? gives
        /// Type "Enum" with Resources "Status"; string gives "String". The name of
        /// Nullable&lt;int&gt; itself would be "Nullable`1", which is why the underlying type is
        /// used.
        /// </summary>
        private static void MapFieldDtoType(FieldDto field, Type type)
        {
            field.IsNullable = type.IsNullable();
            
            if (type.IsValueType)
            {
                var typeToConsider = Nullable.GetUnderlyingType(type) ?? type;

                if (typeToConsider.IsEnum)
                {
                    field.Type = "Enum";
                    field.Resources = typeToConsider.Name;
                    return;
                }
                
                field.Type = typeToConsider.Name;
                return;
            }
            
            // Reference types use the raw reflection name, so a generic type such as List<T>
            // reports "List`1".
            field.Type = type.Name;
        }
        
        /// <summary>
        /// Returns navigation property names rather than foreign key column names, dropping any
        /// navigation whose target CLR type is excluded.
        /// </summary>
        private static IEnumerable<string> GetForeignKeys(IEntityType entityType, IEnumerable<Type>? excludedForeignKeys)
        {
            var navigations = entityType.GetNavigations();

            if (excludedForeignKeys is not null)
                navigations = navigations.Where(x => !excludedForeignKeys.Contains(x.TargetEntityType.ClrType));

            return navigations
                .Select(x => x.Name);
        }

        private static void AddResources(IEntityType entityType, Query request, EntityDefinitionsDto entityDefinitions)
        {
            // If the type is in neither dictionary, Resources and IsExternal both stay null.
            if (request.TableResources.TryGetValue(entityType.ClrType, out var entityRoute))
            {
                AddTableResources(entityRoute, entityDefinitions);
            }
            else if (request.TablesOtherMicroservices.TryGetValue(entityType.ClrType, out var otherRoute))
            {
                entityDefinitions.Resources = otherRoute;
                // IsExternal is only ever set to true here; local entities leave it null rather
                // than false.
                entityDefinitions.IsExternal = true;
            }
        }

        private static void AddTableResources((Type ControllerType, string Action) entityRoute,
            EntityDefinitionsDto entityDefinitions)
        {
            // GetMethod looks only at public methods by name; if the controller has no such action
            // the definition keeps no resource, and an overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            MethodInfo? method = entityRoute.ControllerType.GetMethod(entityRoute.Action);
            if (method is null) 
                return;

            // HttpGet is tried first; an HttpGet attribute without a template yields null and
            // falls through to any HttpPost template.
            var specificMethodPath = method.GetCustomAttribute<HttpGetAttribute>()?.Template ?? 
                                     method.GetCustomAttribute<HttpPostAttribute>()?.Template;
            
            // A template starting with "/" overrides the controller route, e.g.
            // [HttpGet("/orders/all")] gives "/orders/all" as is.
            if (specificMethodPath?.StartsWith('/') == true)
            {
                entityDefinitions.Resources = specificMethodPath;
                return;
            }

            var controllerPath = entityRoute.ControllerType.GetCustomAttribute<RouteAttribute>()?.Template;

            // Example: [Route("api/orders")] with [HttpGet("list")] gives "api/orders/list"; a
            // missing action template gives "api/orders/" and a missing controller route gives
            // "/list", since concatenating null adds nothing.
            entityDefinitions.Resources = controllerPath + "/" + specificMethodPath;
        }
    }

    public sealed record EntityDefinitionsDto
    {
        public string Name { get; set; } = string.Empty;
        public List<FieldDto> Fields { get; set; } = new();
        public List<string> ForeignKeys { get; set; } = new();
        public string? Resources { get; set; }
        public bool? IsExternal { get; set; }
    }
    
    public sealed record FieldDto
    {
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "String" until MapFieldDtoType sets the real type name.
        /// </summary>
        public string Type { get; set; } = "String";
        public bool IsNullable { get; set; }
        /// <summary>
        /// Holds the enum type name when Type is "Enum"; otherwise left null.
        /// </summary>
        public string? Resources { get; set; }
    }
}
