/*
 * Registers the integration layer with dependency injection: authentication, the CSTA client and
 * its hub connection factory, shell and browser launching, and the third-party HTTP client. Most
 * services are singletons, but the third-party client is scoped. Its named HttpClient takes the
 * API server address from configuration.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ralneren.Csta.SignalR.Client;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Integration.Authentication;
using Ralneren.Csta.UniConnect.Integration.Csta;
using Ralneren.Csta.UniConnect.Integration.ThirdParty;

namespace Ralneren.Csta.UniConnect.Integration;

public static class IntegrationBindings
{
    public static IServiceCollection AddIntegrationServices(
        this IServiceCollection services)
    {
        // TryAdd keeps any earlier registration of these two, so a caller can register its own
        // options or clock before this runs.
        services.TryAddSingleton<AuthenticationOptions>();
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IOidcClientFactory, OidcClientFactory>();
        services.AddSingleton<IAuthenticationClient, AuthenticationClient>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ICstaClient, CstaClient>();
        services.AddSingleton<ISignalRHubConnectionFactory, CstaConnectionFactory>();
        services.AddSingleton<IOperationSystemIntegrationService, OperationSystemIntegrationService>();
        services.AddScoped<IThirdPartyClient, ThirdPartyClient>();

        services.AddHttpClient<ThirdPartyClient>(
            ThirdPartyClient.HttpClientName,
            (serviceProvider, client) =>
            {
                var configurationManager = serviceProvider.GetRequiredService<IConfigurationManager>();
                
                // This is read each time a client is created, and ApiServer must be an absolute
                // URI or the Uri constructor throws.
                client.BaseAddress = new Uri(configurationManager.ApiServer);
            });
        
        return services;
    }
}
