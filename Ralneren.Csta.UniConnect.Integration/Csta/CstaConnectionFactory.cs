/*
 * Builds the SignalR hub connection for call control at the configured API server's /csta path,
 * with the caller's access token provider attached.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Ralneren.Csta.SignalR.Client;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.Integration.Csta;

public sealed class CstaConnectionFactory : ISignalRHubConnectionFactory
{
    private readonly IConfigurationManager _configurationManager;

    public CstaConnectionFactory(IConfigurationManager configurationManager)
    {
        _configurationManager = configurationManager;
    }

    public HubConnection CreateConnection(Func<Task<string>> accessTokenProvider)
    {
        var url = $"{_configurationManager.ApiServer}/csta";

        // Reconnect waits 1, then 3, then 5 seconds. After the third failed attempt SignalR stops
        // retrying and the connection closes.
        return new HubConnectionBuilder()
            .WithAutomaticReconnect(
            [
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(3),
                TimeSpan.FromSeconds(5)
            ])
            .WithUrl(url, options => { options.AccessTokenProvider = accessTokenProvider; })
            .Build();
    }
}
