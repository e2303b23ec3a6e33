/*
 * Represents a 404 failure as an exception carrying its status code, type reference and default
 * title; the other constructors pass the message and any inner exception on to the base unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

public class HttpNotFoundException : HttpResponseException
{
    public override short StatusCode { get; set; } = StatusCodes.Status404NotFound;
    public override string Type { get; set; } = "https://tools.ietf.org/html/rfc7231#section-6.5.4";
    public override string Title { get; set; } = "Ressource was not found or do not exist.";

    public HttpNotFoundException() { }

    public HttpNotFoundException(string message) : base(message) { }

    public HttpNotFoundException(string message, string title) : base(message, title) { }

    public HttpNotFoundException(string message, Exception innerException) : base(message, innerException)
    { }
}
