using System.Text;

using Microsoft.Extensions.Caching.Distributed;

namespace dalrimex.Core.Caching;

public static class DistributedCacheWrapperExtensions {
    public static void Set(this DistributedCacheWrapper cache, string key, byte[] value) {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // Default entry options set no expiration, so the entry lives until evicted or removed.
        cache.Set(key, value, new DistributedCacheEntryOptions());
    }

    public static Task SetAsync(this DistributedCacheWrapper cache, string key, byte[] value, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        return cache.SetAsync(key, value, new DistributedCacheEntryOptions(), token);
    }

    public static void SetString(this DistributedCacheWrapper cache, string key, string value) {
        // Delegates so the null checks run in one place.
        SetString(cache, key, value, new DistributedCacheEntryOptions());
    }

    public static void SetString(this DistributedCacheWrapper cache, string key, string value, DistributedCacheEntryOptions options) {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        // Strings are stored as UTF-8 bytes, and the getters decode with UTF-8 to match.
        cache.Set(key, Encoding.UTF8.GetBytes(value), options);
    }

    public static Task SetStringAsync(this DistributedCacheWrapper cache, string key, string value, CancellationToken token = default) {
        return SetStringAsync(cache, key, value, new DistributedCacheEntryOptions(), token);
    }

    public static Task SetStringAsync(this DistributedCacheWrapper cache, string key, string value, DistributedCacheEntryOptions options, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(value);

        return cache.SetAsync(key, Encoding.UTF8.GetBytes(value), options, token);
    }

    public static string? GetString(this DistributedCacheWrapper cache, string key) {
        byte[]? data = cache.Get(key);
        // Null covers both a missing key and a remote cache reported down; an empty array decodes
        // to an empty string.
        return data == null ? null : Encoding.UTF8.GetString(data, 0, data.Length);
    }

    public static async Task<string?> GetStringAsync(this DistributedCacheWrapper cache, string key, CancellationToken token = default) {
        // ConfigureAwait(false) skips resuming on the captured context; nothing after the await
        // needs it.
        byte[]? data = await cache.GetAsync(key, token).ConfigureAwait(false);
        return data == null ? null : Encoding.UTF8.GetString(data, 0, data.Length);
    }
}
