using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Diagnostics.HealthChecks;

using dalrimex.Core.Configuration;

namespace dalrimex.Core.Caching;

/// <summary>
/// Forwards every call to the remote cache only while its health check reports healthy; otherwise
/// reads return null and writes, refreshes and removes are dropped without error.
/// </summary>
public class DistributedCacheWrapper(
    IDistributedCache distributedCache,
    IMemoryCache memoryCache,
    HealthCheckService healthCheckService
) {
    private const string DistributedCacheIsUpKey = "DistributedCacheIsUpKey";
    private const int CacheExpirationInSeconds = 15;
    protected readonly IDistributedCache DistributedCache = distributedCache;
    protected readonly IMemoryCache MemoryCache = memoryCache;
    protected readonly HealthCheckService HealthCheckService = healthCheckService;

    public virtual byte[]? Get(string key) {
        // Null here looks the same as a cache miss, so callers fall back to their source of truth.
        if (!IsDistributedCacheUp()) {
            return null;
        }
        return DistributedCache.Get(key);
    }

    public virtual async Task<byte[]?> GetAsync(string key, CancellationToken token = default) {
        if (await IsDistributedCacheUpAsync(token)) {
            return await DistributedCache.GetAsync(key, token);
        } else {
            return null;
        }
    }

    public virtual void Refresh(string key) {
        if (IsDistributedCacheUp()) {
            DistributedCache.Refresh(key);
        }
    }

    public virtual async Task RefreshAsync(string key, CancellationToken token = default) {
        if (await IsDistributedCacheUpAsync(token)) {
            await DistributedCache.RefreshAsync(key, token);
        }
    }

    public virtual void Remove(string key) {
        if (IsDistributedCacheUp()) {
            DistributedCache.Remove(key);
        }
    }

    public virtual async Task RemoveAsync(string key, CancellationToken token = default) {
        if (await IsDistributedCacheUpAsync(token)) {
            await DistributedCache.RemoveAsync(key, token);
        }
    }

    public virtual void Set(string key, byte[] value, DistributedCacheEntryOptions options) {
        if (IsDistributedCacheUp()) {
            DistributedCache.Set(key, value, options);
        }
    }

    public virtual async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default) {
        if (await IsDistributedCacheUpAsync(token)) {
            await DistributedCache.SetAsync(key, value, options, token);
        }
    }

    private bool IsDistributedCacheUp() {
        // Blocks the calling thread until the health check completes when no status is cached.
        return IsDistributedCacheUpAsync().GetAwaiter().GetResult();
    }

    private async Task<bool> IsDistributedCacheUpAsync(CancellationToken token = default) {
        // A cached status short-circuits the health check; a miss or a null entry falls through
        // and runs a fresh check, so each status lasts at most fifteen seconds.
        if (MemoryCache.TryGetValue(DistributedCacheIsUpKey, out bool? isUp) && isUp != null) {
            return isUp.Value;
        }

        // Only the check named after the application with the "-distributed-cache" suffix runs; if
        // none matches, the report status follows the health check library's rule for an empty
        // set.
        HealthReport healthReport = await HealthCheckService.CheckHealthAsync(
            x => x.Name == $"{Constants.HealthCheck.ApplicationName}-distributed-cache", token
        );

        // Degraded counts as down, so a degraded remote cache is skipped just like an unhealthy
        // one.
        isUp = healthReport.Status == HealthStatus.Healthy;

        MemoryCacheEntryOptions memoryCacheEntryOptions = new() {
            AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(CacheExpirationInSeconds)
        };

        MemoryCache.Set(DistributedCacheIsUpKey, isUp, memoryCacheEntryOptions);

        return isUp.Value;
    }
}
