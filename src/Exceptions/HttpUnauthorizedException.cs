/*
 * Represents a 401 failure as an exception with its own status code, authentication type reference
 * and default title, while message, title and inner exception travel through the base
 * constructors.
 */
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

public class HttpUnauthorizedException : HttpResponseException
{
    public override short StatusCode { get; set; } = StatusCodes.Status401Unauthorized;
    public override string Type { get; set; } = "https://tools.ietf.org/html/rfc7235#section-3.1";
    public override string Title { get; set; } = "An unauthorized operation was performed.";

    public HttpUnauthorizedException() { }

    public HttpUnauthorizedException(string message) : base(message) { }

    public HttpUnauthorizedException(string message, string title) : base(message, title) { }

    public HttpUnauthorizedException(string message, Exception innerException) : base(message, innerException)
    { }
}
