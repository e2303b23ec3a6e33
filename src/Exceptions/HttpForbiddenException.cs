/*
 * Represents a 403 failure as an exception with its own status code, type reference and default
 * title. The overriding initializers run before the base constructor, so a title given to the
 * two-string constructor is kept.
 */
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

/// <summary>
/// Maps to HTTP 403.
/// </summary>
public class HttpForbiddenException : HttpResponseException
{
    public override short StatusCode { get; set; } = StatusCodes.Status403Forbidden;
    public override string Type { get; set; } = "https://tools.ietf.org/html/rfc7231#section-6.5.3";
    public override string Title { get; set; } = "You are not allowed to access this ressource.";

    public HttpForbiddenException() { }

    public HttpForbiddenException(string message) : base(message) { }

    public HttpForbiddenException(string message, string title) : base(message, title) { }

    public HttpForbiddenException(string message, Exception innerException) : base(message, innerException)
    { }
}
