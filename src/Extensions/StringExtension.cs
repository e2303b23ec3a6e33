/*
 * Accepts null, or a # followed by exactly three or six hex digits, e.g. #fff or #1A2B3C.
 */
using System.Text.RegularExpressions;

namespace dalrimex.Core.Extensions;

public static partial class StringExtension
{
    [GeneratedRegex(@"^#(?:[0-9a-fA-F]{3}){1,2}$")]
    private static partial Regex HexRegex();

    public static bool IsStringValidColorHex(this string? @string)
    {
        return @string is null || HexRegex().IsMatch(@string);
    }
}
