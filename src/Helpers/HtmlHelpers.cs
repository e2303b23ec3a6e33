/*
 * Runs HTML through one HtmlSanitizer instance that all calls share.
 */
using Ganss.Xss;

namespace dalrimex.Core.Helpers;

public static class HtmlHelpers
{
    private static HtmlSanitizer SharedHtmlSanitizer { get; } = new();

    public static string SanitizeHtmlContent(this string htmlContent) => SharedHtmlSanitizer.Sanitize(htmlContent);
}
