/*
 * Models an HTTP 422 error as an exception whose status code, problem type and title start at
 * fixed defaults that override those declared on HttpResponseException; each constructor passes
 * its arguments unchanged to the matching base constructor.
 */
using System;
using System.Net.Mime;
using Microsoft.AspNetCore.Http;

namespace dalrimex.Core.Exceptions;

#region 4xx ClientError, https://datatracker.ietf.org/doc/html/rfc2616#section-10.4
public class HttpUnprocessableEntityException : HttpResponseException
{
    /// <summary>
    /// The setters stay public, so code that throws this can still replace these defaults after
    /// construction.
    /// </summary>
    public override short StatusCode { get; set; } = StatusCodes.Status422UnprocessableEntity;
    public override string Type { get; set; } = "https://datatracker.ietf.org/doc/html/rfc4918#section-11.2";
    public override string Title { get; set; } = "Unprocessable request.";

    public HttpUnprocessableEntityException() { }
    public HttpUnprocessableEntityException(string message) : base(message) { }
    public HttpUnprocessableEntityException(string message, string title) : base(message, title) { }
    public HttpUnprocessableEntityException(string message, Exception innerException) : base(message, innerException) { }
}
#endregion
