/*
 * Adds a required-string rule with one message for null, empty or blank values. Because of Cascade
 * Stop, a null gets the message once. TResponse must be given explicitly.
 */
using MediatR;
using FluentValidation;

namespace dalrimex.Core.Extensions.Validation;

public static class AbstractValidatorExtensions
{
    public static IRuleBuilderOptions<TCommand, string>
        CascadeStopNotNullNotEmptyWithMessage<TCommand, TResponse>(
            this IRuleBuilderInitial<TCommand, string> ruleBuilder,  string message)
        where TCommand : IRequest<TResponse> =>
        ruleBuilder
            .Cascade(CascadeMode.Stop)
            .NotNull().WithMessage(message)
            .NotEmpty().WithMessage(message)
        ;
}
