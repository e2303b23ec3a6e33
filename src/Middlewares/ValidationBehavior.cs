/*
 * Runs every registered validator for the command before the rest of the pipeline. Any validation
 * failure throws, so the handler is reached only when all validators pass.
 */
using FluentValidation;

using dalrimex.Infrastructure.Command;

using MediatR;

namespace dalrimex.Core.Middlewares;

public class ValidationBehavior<TCommand, TResponse> : IPipelineBehavior<TCommand, TResponse>
    where TCommand : ICommand<TResponse>
{
    readonly IEnumerable<IValidator<TCommand>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TCommand>> validators) => _validators = validators;

    public async Task<TResponse> Handle(TCommand request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        if (_validators.Any())
        {
            // The validators run concurrently, and awaiting Task.WhenAll rethrows the first
            // failure once all of them have finished.
            await Task.WhenAll(_validators.Select(v => v.ValidateAndThrowAsync(request, cancellationToken)));
        }

        return await next();
    }
}
