using Npgsql;

namespace dalrimex.Core.Tests;

/// <summary>
/// Where the tests find PostgreSQL and Redis: TEST_POSTGRES and TEST_REDIS, else this machine's defaults.
/// </summary>
public static class Services
{
    public static readonly string Postgres = Environment.GetEnvironmentVariable("TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Include Error Detail=true";

    public static readonly string Redis = Environment.GetEnvironmentVariable("TEST_REDIS") ?? "127.0.0.1:6379";

    /// <summary>
    /// An empty database of that name, dropped first if a run left it, and its connection string.
    /// </summary>
    public static string FreshDatabase(string name, string? server = null)
    {
        server ??= Postgres;
        using var connection = new NpgsqlConnection(server + ";Database=postgres");
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE); CREATE DATABASE {name};", connection);
        command.ExecuteNonQuery();
        return server + ";Database=" + name;
    }

    public static object? Scalar(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        return new NpgsqlCommand(sql, connection).ExecuteScalar();
    }
}
