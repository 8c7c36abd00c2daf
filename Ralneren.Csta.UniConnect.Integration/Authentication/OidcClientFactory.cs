/*
 * Creates an OidcClient for the given redirect URIs. It takes the authority from configuration and
 * the client id, scope and profile loading from the injected options, and passes on the injected
 * browser.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class OidcClientFactory : IOidcClientFactory
{
    private readonly IConfigurationManager _configurationManager;
    private readonly IBrowser _browser;
    private readonly AuthenticationOptions _options;

    public OidcClientFactory(
        IConfigurationManager configurationManager,
        IBrowser browser,
        AuthenticationOptions options)
    {
        _configurationManager = configurationManager;
        _browser = browser;
        _options = options;
    }

    public OidcClient Create(string redirectUri, string postLogoutRedirectUri)
    {
        // AuthenticationServer is read on each call rather than stored, so a changed value applies
        // to the next client built.
        return new OidcClient(new OidcClientOptions
        {
            Authority = _configurationManager.AuthenticationServer,
            ClientId = _options.ClientId,
            Scope = _options.Scope,
            RedirectUri = redirectUri,
            PostLogoutRedirectUri = postLogoutRedirectUri,
            LoadProfile = _options.LoadProfile,
            Browser = _browser
        });
    }
}
