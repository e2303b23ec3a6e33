using System.Text.RegularExpressions;

namespace dalrimex.Core.Helpers;

public static partial class EmailHelpers
{
    // ReSharper disable once StringLiteralTypo
    [GeneratedRegex(@"^[\p{L}0-9!#$%&'*+/=?^_`{|}~.\-]+(?:\.[\p{L}0-9!#$%&'*+/=?^_`{|}~.\-]+)*@(?:[\p{L}0-9\-]+\.)+[\p{L}]{2,}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial Regex EmailRegex();
}
