/*
 * Adds a FluentValidation rule that rejects null and empty strings with one shared message,
 * stopping at the first failing check.
 */
using FluentValidation;

namespace dalrimex.Core.Extensions;

public static class AbstractValidatorExtensions
{
    public static IRuleBuilderOptions<TCommand, string> CascadeStopNotNullNotEmptyWithMessage<TCommand, TResponse>(this IRuleBuilderInitial<TCommand, string> ruleBuilder, string message) where TCommand : MediatR.IRequest<TResponse> => ruleBuilder.Cascade(CascadeMode.Stop).NotNull().WithMessage(message).NotEmpty().WithMessage(message);
}
