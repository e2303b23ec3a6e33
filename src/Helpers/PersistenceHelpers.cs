/*
 * Enables Npgsql dynamic JSON mapping on a data source and lets type metadata appear anywhere in a
 * JSON object.
 */
using Npgsql;
using System.Text.Json;

namespace dalrimex.Core.Helpers;

public static class PersistenceHelpers
{
    public static NpgsqlDataSourceBuilder EnableJson(this NpgsqlDataSourceBuilder dataSourceBuilder)
        => dataSourceBuilder.EnableDynamicJson().ConfigureJsonOptions(new JsonSerializerOptions { AllowOutOfOrderMetadataProperties = true, });
}
