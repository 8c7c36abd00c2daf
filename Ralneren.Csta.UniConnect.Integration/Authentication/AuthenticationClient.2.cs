/*
 * Creates a fresh OidcClient from the factory on each call, passing a sign-in redirect URI and a
 * post-logout redirect URI taken from the configured options. Login resolves the sign-in URI and
 * Logout resolves the post-logout URI through ResolveRedirectUri. That method prefers a
 * loopback-IP entry whose port can currently be bound. RefreshToken checks no ports and uses the
 * first configured values or fixed localhost defaults. Each method returns the library result as
 * is, so error handling is left to the caller.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;


namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class AuthenticationClient(
    IOidcClientFactory oidcClientFactory,
    AuthenticationOptions authenticationOptions) : IAuthenticationClient
{
    private readonly IOidcClientFactory _oidcClientFactory = oidcClientFactory;
    private readonly AuthenticationOptions _options = authenticationOptions;

    public async Task<LoginResult> Login()
    {
        string redirectUri = ResolveRedirectUri(_options.RedirectUris);
        // When no post-logout URI is configured, the resolved sign-in URI is reused for it.
        string postLogoutRedirectUri = _options.PostLogoutRedirectUris.FirstOrDefault() ?? redirectUri;
        OidcClient client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);

        LoginResult result = await client.LoginAsync();

        return result;
    }

    public async Task<LogoutResult> Logout(string idToken)
    {
        string redirectUri = _options.RedirectUris.FirstOrDefault() ?? "http://localhost/signin-oidc";
        // Throws if PostLogoutRedirectUris is empty, even when sign-in URIs are configured.
        string postLogoutRedirectUri = ResolveRedirectUri(_options.PostLogoutRedirectUris);
        OidcClient client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);
        LogoutRequest logoutRequest = new() { IdTokenHint = idToken };

        LogoutResult result = await client.LogoutAsync(logoutRequest);

        return result;
    }

    public async Task<RefreshTokenResult> RefreshToken(string refreshToken)
    {
        // Neither URI is port-checked for refresh, and empty lists fall back to fixed defaults.
        string redirectUri = _options.RedirectUris.FirstOrDefault() ?? "http://localhost/signin-oidc";
        string postLogoutRedirectUri = _options.PostLogoutRedirectUris.FirstOrDefault() ?? "http://localhost/signout-callback-oidc";
        OidcClient client = _oidcClientFactory.Create(redirectUri, postLogoutRedirectUri);

        RefreshTokenResult result = await client.RefreshTokenAsync(refreshToken);

        return result;
    }

    /// <summary>
    /// Throws on an empty list. Example: with two loopback-IP entries where the first port is busy,
    /// the second is returned. With no loopback-IP entries, the first entry is returned unchecked.
    /// </summary>
    private static string ResolveRedirectUri(string[] candidates)
    {
        if (candidates.Length == 0)
        {
            throw new InvalidOperationException("No OIDC redirect URI is configured.");
        }

        // A host written as localhost does not parse as an IP, so such entries are never
        // port-checked.
        string[] loopbackCandidates = [.. candidates.Where(LoopbackPort.IsLoopbackIp)];

        if (loopbackCandidates.Length > 0)
        {
            // This throws when every loopback port is busy, even if non-loopback entries are also
            // configured.
            return loopbackCandidates.FirstOrDefault(LoopbackPort.IsAvailable)
                ?? throw new InvalidOperationException(
                    "All configured loopback redirect ports are in use: " + string.Join(", ", loopbackCandidates));
        }

        return candidates[0];
    }
}
