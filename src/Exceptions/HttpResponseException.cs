/*
 * Base for exceptions that carry an HTTP status code, problem type reference and title, defaulting
 * to 500 and an empty title. The title constructor assigns through the virtual setter, so a
 * subclass's override receives it.
 */
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

public abstract class HttpResponseException : Exception
{
    public virtual short StatusCode { get; set; } = StatusCodes.Status500InternalServerError;
    public virtual string Type { get; set; } = "https://tools.ietf.org/html/rfc7231#section-6.6.1";
    public virtual string Title { get; set; } = string.Empty;

    protected HttpResponseException() { }

    protected HttpResponseException(string message) : base(message) { }

    protected HttpResponseException(string message, string title) : base(message)
    {
        Title = title;
    }

    protected HttpResponseException(string message, Exception innerException) : base(message, innerException)
    { }
}
