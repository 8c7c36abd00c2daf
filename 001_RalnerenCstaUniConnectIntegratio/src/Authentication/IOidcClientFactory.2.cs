using IdentityModel.OidcClient;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

/// <summary>
/// Lets callers choose redirect URIs per operation while the rest comes from configuration.
/// </summary>
public interface IOidcClientFactory
{
    OidcClient Create(string redirectUri, string postLogoutRedirectUri);
}
