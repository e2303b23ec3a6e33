/*
 * Registers audit storage with dependency injection: an AuditDbContext factory on PostgreSQL,
 * built from the AuditDatabase connection string, and a BSON class map for AuditEntry. Calling
 * AddAuditConfiguration twice throws, because BsonClassMap rejects a second map for the same type.
 */
using Npgsql;
using dalrimex.Core.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace dalrimex.Core.Audit;

public static class AuditHelpers {
    public static void AddAuditDbContext(this IServiceCollection services, IConfiguration configuration, string migrationAssemblyName) {
        NpgsqlDataSourceBuilder sourceBuilder =
            new(configuration.GetConnectionString("AuditDatabase"));

        // EnableJson lets Npgsql map JSON columns through System.Text.Json. One data source is
        // built here and shared by every context the factory creates.
        var dataSource = sourceBuilder.EnableJson().Build();

        // The singleton lifetime registers the factory and its options once for the whole
        // application.
        services.AddDbContextFactory<AuditDbContext>(builder =>
            builder.UseNpgsql(dataSource, opts => {
                opts.MigrationsAssembly(migrationAssemblyName);
                // Split queries load each included collection in its own SQL query instead of one
                // joined query.
                opts.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
            }).ConfigureWarnings(warnings =>
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning)),

            ServiceLifetime.Singleton);
    }

    public static void AddAuditConfiguration(this IServiceCollection services) {
        BsonClassMap.RegisterClassMap<AuditEntry>(cm => {
            cm.AutoMap();
            // Ids are written as standard UUIDs rather than in the legacy Guid byte order.
            cm.MapIdMember(x => x.Id)
                .SetSerializer(new GuidSerializer(GuidRepresentation.Standard));
        });
    }
}
