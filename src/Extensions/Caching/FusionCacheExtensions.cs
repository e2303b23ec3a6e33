/*
 * Registers a FusionCache whose Redis second-level cache, backplane and distributed locker share
 * one keyed IConnectionMultiplexer, serializing values with System.Text.Json. Each Redis part gets
 * a factory that looks the multiplexer up only when it asks for a connection, so a registration
 * under the same key, such as from AddMuxConnection, must exist by then. Entry defaults come from
 * DefaultFusionCacheEntryOptions, and the caller's options delegate runs last.
 */
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using ZiggyCreatures.Caching.Fusion;
using ZiggyCreatures.Caching.Fusion.Backplane.StackExchangeRedis;
using ZiggyCreatures.Caching.Fusion.Locking.Distributed.Redis;
using ZiggyCreatures.Caching.Fusion.Serialization.SystemTextJson;

namespace dalrimex.Core.Extensions.Caching;

public static class FusionCacheExtensions
{
    /// <summary>
    /// Entries last 5 minutes in memory and 15 in Redis; a background refresh starts after 90% of
    /// the duration (4.5 minutes), and fail-safe may keep serving a stale value for up to 2 hours.
    /// Redis reads give up after 100 ms when a fallback value exists, and after 2 seconds in any
    /// case.
    /// </summary>
    public static FusionCacheEntryOptions DefaultFusionCacheEntryOptions()
    {
        // All this options are from the default configuration
        // https://github.com/ZiggyCreatures/FusionCache/blob/f2d3fa97a85db72c9b3fdfcb31aaac0142660c3b/docs/StandardOptionsConfiguration.md
        // So we DO NOT rely on default configurations beacuse it may change in the future so we want to protect against that.
        return new FusionCacheEntryOptions
        {
            Duration = TimeSpan.FromMinutes(5),
            IsFailSafeEnabled = true,
            FailSafeMaxDuration = TimeSpan.FromHours(2),
            FailSafeThrottleDuration = TimeSpan.FromSeconds(30),
            // Background Refreshes
            EagerRefreshThreshold = 0.9f,
            // Distributed (L2) Cache
            DistributedCacheDuration = TimeSpan.FromMinutes(15),
            DistributedCacheSoftTimeout = TimeSpan.FromMilliseconds(100),
            DistributedCacheHardTimeout = TimeSpan.FromSeconds(2),
            AllowBackgroundDistributedCacheOperations = true, // Background Fault-Tolerance and Auto-Recovery
        };
    }

    public static Func<Task<IConnectionMultiplexer>> FusionCacheMuxAccessor(
        this IServiceProvider sp,
        string muxerKey
    )
    {
        // Wraps the synchronous keyed lookup in a completed task to fit
        // ConnectionMultiplexerFactory; the lookup runs on each invocation, not when the delegate
        // is built.
        return () => Task.FromResult(sp.MuxAccessor(muxerKey));
    }

    public static IServiceCollection AddFusionCache(
        this IServiceCollection services,
        string muxServiceKey,
        Action<FusionCacheOptions>? action = null,
        string? cacheName = null)
    {
        // A null or whitespace cacheName registers the default cache; any other value registers a
        // named cache.
        var builder = (string.IsNullOrWhiteSpace(cacheName)
                ? services.AddFusionCache()
                : FusionCacheServiceCollectionExtensions.AddFusionCache(services, cacheName)
            )
            .WithSerializer(new FusionCacheSystemTextJsonSerializer())
            .WithDistributedCache(sp => new RedisCache(new RedisCacheOptions
            {
                ConnectionMultiplexerFactory = sp.FusionCacheMuxAccessor(muxServiceKey)
            }))
            .WithBackplane(sp => new RedisBackplane(new RedisBackplaneOptions
            {
                ConnectionMultiplexerFactory = sp.FusionCacheMuxAccessor(muxServiceKey)
            }))
            .WithDistributedLocker(sp => new RedisDistributedLocker(new RedisDistributedLockerOptions
            {
                ConnectionMultiplexerFactory = sp.FusionCacheMuxAccessor(muxServiceKey)
            }));
        builder.WithOptions(
            fusionCacheOptions =>
            {
                // After a Redis error the cache skips the distributed layer for 2 seconds before
                // trying it again.
                fusionCacheOptions.DistributedCacheCircuitBreakerDuration = TimeSpan.FromSeconds(2);
                // GLOBAL ENTRY OPTIONS (optional)
                fusionCacheOptions.DefaultEntryOptions = DefaultFusionCacheEntryOptions();
                // Invoked after the defaults above, so the caller can override them.
                action?.Invoke(
                    fusionCacheOptions);
            });
        return services;
    }
}
