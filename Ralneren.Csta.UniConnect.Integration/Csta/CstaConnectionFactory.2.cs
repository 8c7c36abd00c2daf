/*
 * Builds the SignalR hub connection used by the CSTA client. The endpoint is the configured API
 * server followed by "/csta", reconnection is automatic on a fixed delay schedule, and the
 * supplied token provider is handed to SignalR so that SignalR fetches tokens itself.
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

    public HubConnection CreateConnection(Func<Task<string?>> accessTokenProvider)
    {
        var hubUrl = $"{_configurationManager.ApiServer}/csta";

        return new HubConnectionBuilder()
            .WithAutomaticReconnect(
                [
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(5)
                ])
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = accessTokenProvider;
            })
            .Build();
    }
}
