/*
 * Registers StackExchange.Redis multiplexers as keyed singletons and fetches them by key. The
 * connection string comes from configuration or the caller, becomes ConfigurationOptions through
 * RedisConnectionOptions.BuildHardened, may be adjusted by the caller, and is connected when the
 * key is first resolved; connection failures, restores, errors and internal errors are then
 * logged.
 */
using dalrimex.Core.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace dalrimex.Core.Extensions.Caching;

public static class RedisExtensions
{
    private const string MuxerKeyPrefix = "fusion-redis-muxer:";

    /// <summary>
    /// For a connection string named "Redis" this yields "fusion-redis-muxer:Redis";
    /// AddMuxConnection does not add the prefix itself, so registration and lookup must use the
    /// same finished key.
    /// </summary>
    public static string BuildMuxerKey(string connectionStringName) => MuxerKeyPrefix + connectionStringName;

    public static Func<IServiceProvider, IConnectionMultiplexer> MuxFactory(string muxerKey)
    {
        return sp => sp.MuxAccessor(muxerKey);
    }

    /// <summary>
    /// GetRequiredKeyedService throws when nothing is registered under the key, so a mismatched key
    /// surfaces at first use rather than as null.
    /// </summary>
    public static IConnectionMultiplexer MuxAccessor(this IServiceProvider sp, string muxerKey) =>
        sp.GetRequiredKeyedService<IConnectionMultiplexer>(muxerKey);

    public static IServiceCollection AddMuxConnection(
        this IServiceCollection services,
        IConfiguration configuration,
        string muxServiceKey,
        string connectionStringName = "Redis",
        Action<ConfigurationOptions>? redisConnectionOptions = null)
    {
        // A missing entry throws here, at registration, before the container is built.
        var connectionString = configuration.GetConnectionString(connectionStringName)
            ?? throw new InvalidOperationException($"Connection string '{connectionStringName}' not found.");
        return services.AddMuxConnection(muxServiceKey, connectionString, redisConnectionOptions);
    }

    /// <summary>
    /// Registers a keyed <see cref="IConnectionMultiplexer"/> built from a connection string
    /// with hardened resilience options (see <see cref="RedisConnectionOptions.BuildHardened"/>),
    /// and wires lifecycle events (<c>ConnectionFailed</c> / <c>ConnectionRestored</c>) to the
    /// app's logger so reconnects are visible in production.
    /// </summary>
    public static IServiceCollection AddMuxConnection(
        this IServiceCollection services,
        string muxServiceKey,
        string connectionString,
        Action<ConfigurationOptions>? redisConnectionOptions = null)
    {
        var options = RedisConnectionOptions.BuildHardened(connectionString);
        // Runs once at registration, after BuildHardened, so the caller's settings win; the
        // factory below captures this same options instance.
        redisConnectionOptions?.Invoke(options);

        services.AddKeyedSingleton<IConnectionMultiplexer>(muxServiceKey, (sp, _) =>
        {
            // Connect blocks until the first connection attempt ends, and that wait falls on
            // whatever first resolves this key.
            var mux = ConnectionMultiplexer.Connect(options);
            var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger("dalrimex.Core.Redis");
            SubscribeToRedisEvents(mux, logger);
            return mux;
        });

        return services;
    }

    /// <summary>
    /// Hooks Redis connection lifecycle events into the app's logger.
    /// </summary>
    private static void SubscribeToRedisEvents(IConnectionMultiplexer mux, ILogger logger)
    {
        // Handlers are attached after Connect returns, so events raised during the initial
        // connection are not logged.
        mux.ConnectionFailed += (_, e) =>
            logger.LogWarning(
                "Redis connection failed: EndPoint={EndPoint} Failure={FailureType} Type={ConnectionType}",
                e.EndPoint, e.FailureType, e.ConnectionType);

        mux.ConnectionRestored += (_, e) =>
            logger.LogInformation(
                "Redis connection restored: EndPoint={EndPoint} Type={ConnectionType}",
                e.EndPoint, e.ConnectionType);

        mux.ErrorMessage += (_, e) =>
            logger.LogWarning(
                "Redis error: EndPoint={EndPoint} Message={Message}",
                e.EndPoint, e.Message);

        mux.InternalError += (_, e) =>
            logger.LogError(
                e.Exception,
                "Redis internal error: EndPoint={EndPoint} Origin={Origin}",
                e.EndPoint, e.Origin);
    }
}
