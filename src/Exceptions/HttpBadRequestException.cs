/*
 * Represents a 400 Bad Request failure as an exception whose overrides replace the base status
 * code, problem type reference and title; the message-and-title constructor swaps in the caller's
 * title instead.
 */
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

public class HttpBadRequestException : HttpResponseException
{
    public override short StatusCode { get; set; } = StatusCodes.Status400BadRequest;
    public override string Type { get; set; } = "https://tools.ietf.org/html/rfc7231#section-6.5.1";
    public override string Title { get; set; } = "An invalid operation was performed.";

    public HttpBadRequestException() { }

    public HttpBadRequestException(string message) : base(message) { }

    public HttpBadRequestException(string message, string title) : base(message, title) { }

    public HttpBadRequestException(string message, Exception innerException) : base(message, innerException)
    { }
}
