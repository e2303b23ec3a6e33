/*
 * Immutable country value holding its Cca2, Cca3 and a display name.
 */
namespace dalrimex.Core.Helpers;

public sealed record Country(string Cca2, string Cca3, string Name);
