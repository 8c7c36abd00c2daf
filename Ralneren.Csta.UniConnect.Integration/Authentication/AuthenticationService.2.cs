/*
 * Keeps one user's session in memory: claims, refresh token and identity token. Login fills all
 * three from the client's result. Logout sends the identity token and clears them. GetAccessToken
 * redeems the refresh token on every call and keeps any rotated replacement. GetUser and GetTrunk
 * read single claims from the stored set. Client errors surface as AuthenticationException.
 */
using IdentityModel.OidcClient.Results;
using System.Security.Authentication;
using System.Security.Claims;
using Ralneren.Csta.UniConnect.Domain.Exceptions;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class AuthenticationService : IAuthenticationService
{
    private readonly IAuthenticationClient _client;
    private IEnumerable<Claim> _claims;
    private string _refreshToken;
    private string _identityToken;

    public AuthenticationService(IAuthenticationClient client)
    {
        _client = client;
        // Empty defaults let the getters return null before Login instead of throwing.
        _claims = [];
        _refreshToken = string.Empty;
        _identityToken = string.Empty;
    }

    public async Task Login()
    {
        var result = await _client.Login();

        if (result.IsError)
        {
            throw new AuthenticationException();
        }

        // State is stored before the permission check, so after UnauthorizedException the tokens
        // and claims remain set.
        _claims = result.User.Claims;
        _refreshToken = result.RefreshToken;
        _identityToken = result.IdentityToken;

        if (!result.User.HasClaim(x => x.Type == "ralneren-permission" && x.Value == "UniConnect.Access"))
        {
            throw new UnauthorizedException();
        }
    }

    public async Task Logout()
    {
        // Before Login this sends an empty identity token hint.
        var result = await _client.Logout(_identityToken);

        if (result.IsError)
        {
            throw new AuthenticationException();
        }

        // State is cleared only after a successful logout, so a failed one leaves the session
        // intact.
        _claims = [];
        _refreshToken = string.Empty;
        _identityToken = string.Empty;
    }

    /// <summary>
    /// Every call redeems the stored refresh token; before Login it is the empty string. A new
    /// refresh token in the response replaces the stored one.
    /// </summary>
    public async Task<string> GetAccessToken()
    {
        RefreshTokenResult result = await _client.RefreshToken(_refreshToken);

        if (result.IsError)
        {
            throw new AuthenticationException();
        }

        // If the response has no new refresh token, the old one is kept for the next call.
        if (!string.IsNullOrEmpty(result.RefreshToken))
        {
            _refreshToken = result.RefreshToken;
        }

        return result.AccessToken;
    }

    public string? GetUser()
    {
        // Returns the first matching claim's value, or null if none exists.
        return _claims.FirstOrDefault(x => x.Type == "name")?.Value;
    }

    public string? GetTrunk()
    {
        return _claims.FirstOrDefault(x => x.Type == "ralneren-trunk")?.Value;
    }
}
