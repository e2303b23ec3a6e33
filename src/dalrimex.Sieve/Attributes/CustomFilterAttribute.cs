namespace dalrimex.Sieve.Attributes;

/// <summary>
/// Marks a custom filter method with the key clients filter by and the type of its value.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CustomFilterAttribute(string key, Type type) : Attribute
{
    public string Key { get; } = key;
    public Type Type { get; } = type;
}
