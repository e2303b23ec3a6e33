using dalrimex.Core.Middlewares;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace dalrimex.CQRS.Helpers;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers MediatR with the handlers and validators found in the assemblies of the given types, and
    /// runs every command through LoggingBehavior, then ValidationBehavior.
    /// </summary>
    public static IServiceCollection AddMediatR(this IServiceCollection services, Type[] types)
    {
        var assemblies = types.Select(t => t.Assembly).Distinct().ToArray();
        services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblies(assemblies)
            .AddOpenBehavior(typeof(LoggingBehavior<,>))
            .AddOpenBehavior(typeof(ValidationBehavior<,>)));
        services.AddValidatorsFromAssemblies(assemblies);
        return services;
    }
}
