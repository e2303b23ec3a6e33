/*
 * Parses the connection string and then overwrites its timeout and retry settings, so values for
 * these options in the string are replaced. Timeouts are in milliseconds and KeepAlive in seconds.
 * Reconnects back off exponentially from a 5-second base.
 */
using StackExchange.Redis;

namespace dalrimex.Core.Helpers;

// Shared StackExchange.Redis connection resilience settings so services don't hang on Redis
// outages.
public static class RedisConnectionOptions
{
    public static ConfigurationOptions BuildHardened(string connectionString)
    {
        var options = ConfigurationOptions.Parse(connectionString);
        options.ConnectTimeout = 10000;
        options.SyncTimeout = 5000;
        options.AsyncTimeout = 5000;
        options.AbortOnConnectFail = false;
        options.ConnectRetry = 3;
        options.KeepAlive = 60;
        options.ReconnectRetryPolicy = new ExponentialRetry(5000);
        return options;
    }
}
