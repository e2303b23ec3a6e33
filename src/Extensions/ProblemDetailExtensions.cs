/*
 * Turns a FluentValidation ValidationException into a problem response with status 422 and errors
 * grouped by property name. Each failure keeps its error code, its message and its custom state,
 * so clients get a machine-readable code as well as text.
 */
using FluentValidation;
using System.Collections.Generic;
using Hellang.Middleware.ProblemDetails;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace dalrimex.Core.Extensions;

public static class ProblemDetailExtensions
{
    public static void ConfigureProblemDetailOptions(this ProblemDetailsOptions options)
    {
        options.Map<ValidationException>(exception => exception.CreateCustomValidationProblemDetails(StatusCodes.Status422UnprocessableEntity));
    }

    private static CustomValidationProblemDetails CreateCustomValidationProblemDetails(this ValidationException exception, int statusCode)
    {
        var validationProblemDetails = new CustomValidationProblemDetails
        {
            Status = statusCode,
            Title = "Validation Error"
        };

        foreach (var error in exception.Errors)
        {
            // Failures on the same property share one list. Two rules failing on Name give
            // Errors["Name"] two entries, in the order the validator reported them.
            if (!validationProblemDetails.Errors.TryGetValue(error.PropertyName, out var value))
            {
                value = new List<CustomValidationError>();
                validationProblemDetails.Errors[error.PropertyName] = value;
            }

            // CustomState is cast to string[]. A failure without custom state gives null Data,
            // which replaces the empty-array default.
            var customError = new CustomValidationError
            {
                ErrorCode = error.ErrorCode,
                TechnicalMessage = error.ErrorMessage,
                Data = (string[])error.CustomState
            };

            value.Add(customError);
        }

        foreach (var key in validationProblemDetails.Errors.Keys.ToList())
        {
            validationProblemDetails.Errors[key] = validationProblemDetails.Errors[key].ToList();
        }

        return validationProblemDetails;
    }
}
