/*
 * Runs OIDC login, logout and token refresh, creating a client per call from the factory with the
 * redirect and post-logout URIs each operation needs. Login and Logout pick the URI the browser
 * returns to with ResolveRedirectUri, which prefers a loopback address whose port is free. The
 * other URI falls back to the first configured value, and refresh uses fixed localhost defaults
 * when none is configured.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using IdentityModel.OidcClient.Browser;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class AuthenticationClient : IAuthenticationClient
{
    private readonly IOidcClientFactory _oidcClientFactory;
    private readonly AuthenticationOptions _options;

    public AuthenticationClient(IOidcClientFactory oidcClientFactory, AuthenticationOptions authenticationOptions)
    {
        _oidcClientFactory = oidcClientFactory;
        _options = authenticationOptions;
    }

    public async Task<LoginResult> Login()
    {
        var redirectUri = ResolveRedirectUri(_options.RedirectUris);
        var postLogoutRedirectUri = _options.PostLogoutRedirectUris.FirstOrDefault() ?? redirectUri;
        var client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);

        return await client.LoginAsync();
    }

    public async Task<LogoutResult> Logout(string idToken)
    {
        var redirectUri = _options.RedirectUris.FirstOrDefault() ?? "http://localhost/signin-oidc";
        var postLogoutRedirectUri = ResolveRedirectUri(_options.PostLogoutRedirectUris);
        var client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);

        return await client.LogoutAsync(new LogoutRequest { IdTokenHint = idToken });
    }

    public async Task<RefreshTokenResult> RefreshToken(string refreshToken)
    {
        var redirectUri = _options.RedirectUris.FirstOrDefault() ?? "http://localhost/signin-oidc";
        var postLogoutRedirectUri = _options.PostLogoutRedirectUris.FirstOrDefault() ?? "http://localhost/signout-callback-oidc";
        var client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);

        return await client.RefreshTokenAsync(refreshToken);
    }

    private static string ResolveRedirectUri(string[] candidates)
    {
        if (candidates.Length == 0)
            throw new InvalidOperationException("No OIDC redirect URI is configured.");

        var loopback = candidates.Where(LoopbackPort.IsLoopbackIp).ToArray();

        if (loopback.Length > 0)
        {
            var free = loopback.FirstOrDefault(LoopbackPort.IsAvailable);
            if (free is not null)
                return free;

            throw new InvalidOperationException(
                "All configured loopback redirect ports are in use: " + string.Join(", ", loopback));
        }

        return candidates[0];
    }
}
