/*
 * Holds a single Redis instance name setting, empty by default.
 */
namespace dalrimex.Core.Configuration;

internal class RedisConfiguration
{
    public string InstanceName { get; set; } = string.Empty;
}
