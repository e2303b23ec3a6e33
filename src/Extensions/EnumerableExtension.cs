/*
 * Returns every pair of items at distinct positions, e.g. [a,b,c] gives (a,b),(a,c),(b,c).
 */
using NodaTime.Extensions;

namespace dalrimex.Core.Extensions;

public static class EnumerableExtension
{
    public static IEnumerable<(T, T)> GetUniquePairs<T>(this IEnumerable<T> enumerable)
    {
        return enumerable.SelectMany((_, i) => enumerable.Skip(i + 1), (x, y) => (x, y));
    }
}
