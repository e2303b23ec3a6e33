/*
 * Npgsql and EF Core helpers: building an NpgsqlDataSource from a connection string or a named
 * configuration entry, renaming a model's tables, columns, keys, foreign-key constraints and
 * indexes to snake case, and reloading type mappings on a context's connection. ToSnakeCase,
 * backed by two source-generated regexes, does every conversion.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Core.Extensions.Persistence;

public static partial class NpgSqlExtensions
{
    private static NpgsqlDataSource BuildDataSource(
        this IConfiguration configuration,
        string name,
        Action<NpgsqlDataSourceBuilder>? configure = null)
    {
        // A missing, empty or whitespace-only entry throws ArgumentException instead of reaching
        // Npgsql.
        var connectionString = configuration.GetConnectionString(name);
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            return connectionString.BuildDataSource(configure);
        }
        throw new ArgumentException($"The connection string '{name}' was not found.");
    }

    public static NpgsqlDataSource BuildDataSource(
        this string connectionString,
        Action<NpgsqlDataSourceBuilder>? configure = null)
    {
        var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
        // GSSAPI encryption is disabled before the caller's delegate runs, so the delegate can
        // turn it back on.
        dataSourceBuilder.ConnectionStringBuilder.GssEncryptionMode = GssEncryptionMode.Disable;
        configure?.Invoke(dataSourceBuilder);
        return dataSourceBuilder.Build();
    }

    public static ModelBuilder ApplyPostgresNamingConventions(this ModelBuilder modelBuilder)
    {
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // Apply Npgsql Conventions

            // Change the table name to snake case
            entity.SetTableName(entity.GetTableName()?.ToSnakeCase());

            // Change the columns names to snake case
            foreach (var property in entity.GetProperties())
            {
                // Columns are named from the CLR property name, not their current column name, so
                // a column name configured earlier is replaced; tables, keys, constraints and
                // indexes convert their current names.
                property.SetColumnName(property.Name.ToSnakeCase());
            }

            // Change key names to snake case
            foreach (var key in entity.GetKeys())
            {
                key.SetName(key.GetName()?.ToSnakeCase());
            }

            // Change constraint names to snake case
            foreach (var key in entity.GetForeignKeys())
            {
                key.SetConstraintName(key.GetConstraintName()?.ToSnakeCase());
            }

            // Change index names to snake case
            foreach (var index in entity.GetIndexes())
            {
                index.SetDatabaseName(index.GetDatabaseName()?.ToSnakeCase());
            }
        }
        return modelBuilder;
    }

    public static async Task<DbContext> ReloadPostgresTypes(this DbContext dbContext)
    {
        if (dbContext.Database.GetDbConnection() is not NpgsqlConnection npgsqlConnection)
        {
            return dbContext;
        }
        // Non-Npgsql connections return unchanged. Opening lets Npgsql reload its type mappings,
        // so types created later, such as new enums, become usable; the connection closes in
        // finally even if reloading throws.
        await npgsqlConnection.OpenAsync();
        try
        {
            await npgsqlConnection.ReloadTypesAsync();
        }
        finally
        {
            await npgsqlConnection.CloseAsync();
        }
        return dbContext;
    }

    /// <summary>
    /// Keeps leading underscores, inserts _ between a lower-case letter or digit and a following
    /// capital, then lowercases: "__OrderItem2Id" gives "__order_item2_id". Runs of capitals stay
    /// joined, so "HTTPServer" gives "httpserver".
    /// </summary>
    public static string ToSnakeCase(this string input) =>
        string.IsNullOrEmpty(input) ?
        input :
        StartUnderscoreRegex().Match(input) + SnakeCaseRegex().Replace(input.TrimStart('_'), "$1_$2").ToLowerInvariant();

    [GeneratedRegex("^_+")]
    private static partial Regex StartUnderscoreRegex();

    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex SnakeCaseRegex();
}
