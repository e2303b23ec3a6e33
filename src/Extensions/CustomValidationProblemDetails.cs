/*
 * Problem-details body whose Errors map each property name to that property's list of failures.
 */
using Microsoft.AspNetCore.Mvc;

namespace dalrimex.Core.Extensions;

public class CustomValidationProblemDetails : ProblemDetails
{
    public Dictionary<string, List<CustomValidationError>> Errors { get; set; }

    public CustomValidationProblemDetails()
    {
        Errors = new Dictionary<string, List<CustomValidationError>>();
    }
}
