namespace dalrimex.Core.Exceptions;

/// <summary>
/// Maps to HTTP 403. Type is inherited from the base class, so it keeps the 500 reference.
/// </summary>
public class HttpForbiddenException : HttpResponseException
{
    public override short StatusCode { get; set; } = 403;
    public override string Title { get; set; } = "You are not allowed to access this ressource.";

    public HttpForbiddenException() { }

    public HttpForbiddenException(string message) : base(message) { }

    public HttpForbiddenException(string message, string title) : base(message, title) { }

    public HttpForbiddenException(string message, Exception innerException) : base(message, innerException)
    { }
}
