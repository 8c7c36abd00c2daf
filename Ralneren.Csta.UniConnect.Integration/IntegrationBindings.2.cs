/*
 * Registers the integration layer's services. The authentication pieces, the CSTA client, its hub
 * connection factory and the operating-system integration service are singletons. The third-party
 * client is scoped and gets a named HttpClient whose base address is the configured API server.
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
    public static IServiceCollection AddIntegrationServices(this IServiceCollection services)
    {
        // TryAdd keeps any AuthenticationOptions registered before this call, so a host can supply
        // its own.
        services.TryAddSingleton<AuthenticationOptions>();

        services.AddSingleton<IOidcClientFactory, OidcClientFactory>();
        services.AddSingleton<IAuthenticationClient, AuthenticationClient>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();

        // As a singleton, there is one CSTA connection and one user-input cache per container.
        services.AddSingleton<ICstaClient, CstaClient>();
        services.AddSingleton<ISignalRHubConnectionFactory, CstaConnectionFactory>();

        services.AddSingleton<IOperationSystemIntegrationService, OperationSystemIntegrationService>();

        services.AddScoped<IThirdPartyClient, ThirdPartyClient>();
        // The name here must match ThirdPartyClient.HttpClientName, because ThirdPartyClient
        // creates its client by that name through IHttpClientFactory.
        services.AddHttpClient<ThirdPartyClient>(
            ThirdPartyClient.HttpClientName,
            (serviceProvider, client) =>
            {
                var configurationManager = serviceProvider.GetRequiredService<IConfigurationManager>();

                // ApiServer is read each time the factory builds a client, not at registration
                // time. A value that is not an absolute URI makes the Uri constructor throw
                // UriFormatException.
                client.BaseAddress = new Uri(configurationManager.ApiServer);
            });

        return services;
    }
}
