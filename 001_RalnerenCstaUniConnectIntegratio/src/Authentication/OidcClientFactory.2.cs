using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

/// <summary>
/// Builds a fresh OidcClient per call so each operation can use its own redirect URIs.
/// </summary>
public sealed class OidcClientFactory : IOidcClientFactory
{
    private readonly IConfigurationManager _configurationManager;
    private readonly IBrowser _browser;
    private readonly AuthenticationOptions _options;

    public OidcClientFactory(IConfigurationManager configurationManager, IBrowser browser, AuthenticationOptions options)
    {
        _configurationManager = configurationManager;
        _browser = browser;
        _options = options;
    }

    public OidcClient Create(string redirectUri, string postLogoutRedirectUri)
    {
        var options = new OidcClientOptions
        {
            Authority = _configurationManager.AuthenticationServer,
            ClientId = _options.ClientId,
            Scope = _options.Scope,
            RedirectUri = redirectUri,
            PostLogoutRedirectUri = postLogoutRedirectUri,
            LoadProfile = _options.LoadProfile,
            Browser = _browser
        };

        return new OidcClient(options);
    }
}
