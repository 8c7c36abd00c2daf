/*
 * Registers the domain services as singletons and adds MediatR, scanning this assembly so its
 * request handlers can be resolved. The host calls it once on its service collection.
 */
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;

namespace Ralneren.Csta.UniConnect.DomainServices;

public static class DomainServiceBindings
{
    public static IServiceCollection AddDomainServices(this IServiceCollection services)
    {
        // TryAdd keeps any ConfigurationDefaults registered earlier. The AddSingleton calls below
        // append even when a registration already exists.
        services.TryAddSingleton<ConfigurationDefaults>();
        services.AddSingleton<IAppState, AppState>();
        services.AddSingleton<IConfigurationManager, ConfigurationManager>();
        services.AddSingleton<ILegacySettingsMigration, UserConfigSettingsMigration>();
        services.AddSingleton<INumberFormatter, NumberFormatter>();

        services.AddMediatR(cfg => { cfg.RegisterServicesFromAssembly(typeof(DomainServiceBindings).Assembly); });

        return services;
    }
}
