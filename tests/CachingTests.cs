/*
 * Tests the Redis-backed caches against the Redis server at Services.Redis. The first test drives
 * DistributedCacheWrapper with a health check whose status the test sets and a memory cache whose
 * clock it moves. It shows that calls reach Redis while the check named after the application's
 * distributed cache is healthy, and become null reads and dropped writes while it is not. The
 * second test registers FusionCaches on two providers over a keyed multiplexer and shows a value
 * written through one is read through the other.
 */
using dalrimex.Core.Caching;
using dalrimex.Core.Configuration;
using dalrimex.Core.Extensions.Caching;
using dalrimex.Core.Helpers;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Internal;
using ZiggyCreatures.Caching.Fusion;

namespace dalrimex.Core.Tests;

public class CachingTests
{
    /// <summary>
    /// This clock is given to the memory cache so the test can make its entries expire by moving
    /// time on instead of waiting.
    /// </summary>
    private sealed class Clock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }

    private static readonly IConfiguration Configuration = new ConfigurationBuilder().AddInMemoryCollection(
        [new("ConnectionStrings:Redis", Services.Redis), new("RedisConfiguration:InstanceName", "tests:")]).Build();

    private static ServiceProvider Provider(string checkName, Func<HealthStatus> status, Clock clock)
    {
        var services = new ServiceCollection().AddLogging();
        StartupHelpers.AddRedis(services, Configuration);
        services.AddMemoryCache(o => o.Clock = clock).AddSingleton<DistributedCacheWrapper>();
        // The check's status is read from the delegate on every run, so the test changes it
        // through a local variable.
        services.AddHealthChecks().AddCheck(checkName, () => new HealthCheckResult(status()));
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Wrapper_reaches_redis_only_while_its_health_check_is_healthy()
    {
        var status = HealthStatus.Healthy;
        var clock = new Clock();
        await using var provider = Provider($"{Constants.HealthCheck.ApplicationName}-distributed-cache", () => status, clock);
        var cache = provider.GetRequiredService<DistributedCacheWrapper>();
        var redis = provider.GetRequiredService<IDistributedCache>();
        var key = Guid.NewGuid().ToString();

        cache.SetString(key, "crème");
        Assert.Equal("crème", await redis.GetStringAsync(key));
        Assert.Equal("crème", await cache.GetStringAsync(key));
        await cache.RefreshAsync(key);
        cache.Refresh(key);
        await cache.RemoveAsync(key);
        Assert.Null(cache.Get(key));
        await cache.SetStringAsync(key, "brûlée");
        cache.Remove(key);
        Assert.Null(await redis.GetAsync(key));

        await redis.SetStringAsync(key, "kept");
        status = HealthStatus.Unhealthy;
        // The value is still served because the wrapper keeps the Healthy status it read in the
        // memory cache and does not ask again until that entry expires.
        Assert.Equal("kept", cache.GetString(key));
        foreach (var down in new[] { HealthStatus.Unhealthy, HealthStatus.Degraded })
        {
            status = down;
            // Moving the cache's clock 16 seconds on expires the remembered status, so the wrapper
            // reads the check anew and sees it down.
            clock.UtcNow = DateTimeOffset.UtcNow.AddSeconds(16);
            Assert.Null(cache.GetString(key));
            Assert.Null(await cache.GetAsync(key));
            cache.SetString(key, "dropped");
            await cache.SetAsync(key, [1]);
            cache.Remove(key);
            await cache.RemoveAsync(key);
            cache.Refresh(key);
            // Every read gave null and every write, remove and refresh was dropped, so Redis still
            // holds kept.
            Assert.Equal("kept", await redis.GetStringAsync(key));
        }

        // The wrapper stamps the status with the real clock, so the cache's clock goes back to it.
        clock.UtcNow = DateTimeOffset.UtcNow;
        Assert.Null(cache.GetString(key));
        status = HealthStatus.Healthy;
        // This is still null because the Degraded status remembered just before outlives the
        // change until the clock passes its expiry.
        Assert.Null(cache.GetString(key));
        clock.UtcNow = DateTimeOffset.UtcNow.AddSeconds(16);
        Assert.Equal("kept", cache.GetString(key));

        // Here the failing check has another name, so the wrapper ignores it and reads Redis.
        await using var unrelated = Provider("other-check", () => HealthStatus.Unhealthy, new Clock());
        Assert.Equal("kept", unrelated.GetRequiredService<DistributedCacheWrapper>().GetString(key));
    }

    [Fact]
    public async Task FusionCaches_on_two_providers_share_values_through_redis()
    {
        var key = Guid.NewGuid().ToString();
        var first = new ServiceCollection().AddLogging()
            .AddMuxConnection(Configuration, "mux")
            .AddFusionCache(muxServiceKey: "mux")
            .AddFusionCache(muxServiceKey: "mux", cacheName: "named")
            .BuildServiceProvider();
        // The prefix applies only to the named cache, which this provider never reads, so the
        // default caches of both providers meet on the same keys.
        var second = new ServiceCollection().AddLogging()
            .AddMuxConnection("mux", Services.Redis)
            .AddFusionCache("mux", o => o.CacheKeyPrefix = "unused:", "named")
            .AddFusionCache(muxServiceKey: "mux")
            .BuildServiceProvider();

        var writer = first.GetRequiredService<IFusionCache>();
        var namedWriter = first.GetRequiredService<IFusionCacheProvider>().GetCache("named");
        await writer.SetAsync(key, 42);
        await namedWriter.SetAsync(key + "n", 43);
        var reader = second.GetRequiredService<IFusionCache>();
        int? value = null;
        // This polls up to 50 times, 100 ms apart, about five seconds, before the assertion below
        // sees a null.
        for (var i = 0; i < 50 && value is null; i++, await Task.Delay(100))
            value = await reader.GetOrDefaultAsync<int?>(key);

        Assert.Equal(42, value);
        Assert.Equal("named", namedWriter.CacheName);
        var expected = FusionCacheExtensions.DefaultFusionCacheEntryOptions();
        Assert.Equal((expected.Duration, expected.DistributedCacheDuration, expected.EagerRefreshThreshold, expected.FailSafeMaxDuration),
            (writer.DefaultEntryOptions.Duration, writer.DefaultEntryOptions.DistributedCacheDuration,
                writer.DefaultEntryOptions.EagerRefreshThreshold, writer.DefaultEntryOptions.FailSafeMaxDuration));
        // The named cache carries other defaults than the plain one: its entries last 5 minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), namedWriter.DefaultEntryOptions.Duration);

        // A connection string name missing from the configuration fails at registration, and the
        // error names it.
        var error = Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddMuxConnection(new ConfigurationBuilder().Build(), "mux", "Missing"));
        Assert.Contains("'Missing'", error.Message);
    }
}
