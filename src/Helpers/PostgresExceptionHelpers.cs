/*
 * Runs a save operation; when it throws a DbUpdateException that wraps a PostgresException, it
 * rethrows an ArgumentException that carries the database's Detail text and keeps the original
 * exception as its inner exception. The sync and async forms behave the same.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace dalrimex.Core.Helpers;

public static class PostgresExceptionHelpers
{
    public static int HandlePostgresException(Func<int> func)
    {
        try
        {
            return func();
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException pg)
        {
            throw new ArgumentException(pg.Detail, e);
        }
    }

    public static async Task<int> HandlePostgresExceptionAsync(Func<Task<int>> func)
    {
        try
        {
            return await func();
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException pg)
        {
            throw new ArgumentException(pg.Detail, e);
        }
    }
}
