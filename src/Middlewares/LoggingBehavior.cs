/*
 * A MediatR pipeline step that logs each command's full type name and ObjectVersion before running
 * the rest of the pipeline. It times that run with a stopwatch and logs the elapsed milliseconds
 * on success, or on failure before rethrowing.
 */
using System.Diagnostics;

using dalrimex.Infrastructure.Command;

using MediatR;

using Microsoft.Extensions.Logging;

namespace dalrimex.Core.Middlewares;

public class LoggingBehavior<TCommand, TResponse> : IPipelineBehavior<TCommand, TResponse>
    where TCommand : ICommand<TResponse>
{
    readonly ILogger<LoggingBehavior<TCommand, TResponse>> _logger;

    public LoggingBehavior(ILogger<LoggingBehavior<TCommand, TResponse>> logger) => _logger = logger;

    public async Task<TResponse> Handle(TCommand request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var commandType = request.GetType().FullName;

        _logger.LogInformation("Handling {commandType}:{objectVersion}.", commandType, request.ObjectVersion);

        var sw = Stopwatch.StartNew();

        try
        {
            // next runs the remaining behaviors and the handler, so the measured time covers all
            // of them.
            var response = await next();

            sw.Stop();

            _logger.LogInformation("Handled {commandType}:{objectVersion} in {ellapsedTime} ms.", commandType, request.ObjectVersion, sw.ElapsedMilliseconds);

            return response;
        }
        catch (Exception)
        {
            sw.Stop();

            _logger.LogInformation("Error while handling {commandType}:{objectVersion} ({ellapsedTime} ms).", commandType, request.ObjectVersion, sw.ElapsedMilliseconds);

            // A bare throw keeps the original stack trace, and the exception reaches the caller
            // after it has been logged.
            throw;
        }
    }
}
