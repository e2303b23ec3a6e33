/*
 * Extension that registers DomainEventBusBase as a transient IDomainEventBus, so each resolve gets
 * a new instance, and returns the collection for chaining.
 */
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Base.DomainEvent;
using Microsoft.Extensions.DependencyInjection;

namespace dalrimex.Core.Extensions.Host;

public static class IServiceCollectionExtensions
{
    public static IServiceCollection UseMediatRAsEventDomainDispatcher(
        this IServiceCollection services)
    {
        services.AddTransient<IDomainEventBus, DomainEventBusBase>();

        return services;
    }
}
