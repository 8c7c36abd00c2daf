/*
 * Keeps the OIDC session. Login stores tokens and claims, and GetAccessToken hands out the access
 * token, refreshing it under a lock once it is within a minute of expiry. A failed refresh backs
 * off from 5 seconds, doubling to at most 5 minutes, and keeps serving the current token while it
 * is still valid. A rejected refresh token expires the session, clears the tokens and raises
 * SessionStateChanged. From then on every token request throws SessionExpiredException until Login
 * succeeds again.
 */
using System.Security.Authentication;
using System.Security.Claims;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.Domain.Exceptions;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class AuthenticationService : IAuthenticationService
{
    private const string InvalidGrantError = "invalid_grant";

    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromMinutes(5);

    private readonly IAuthenticationClient _client;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<AuthenticationService> _logger;
    /// <summary>
    /// Serialises token reads and refreshes, so concurrent callers never run two refreshes with the
    /// same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    private IEnumerable<Claim> _claims;
    private string _refreshToken;
    private string _identityToken;
    private string _accessToken;
    private DateTimeOffset _accessTokenExpiration;
    private DateTimeOffset _nextRefreshAttempt;
    private TimeSpan _retryDelay;
    /// <summary>
    /// Volatile because IsSessionExpired reads it without taking the lock.
    /// </summary>
    private volatile bool _isSessionExpired;

    public AuthenticationService(
        IAuthenticationClient client,
        TimeProvider timeProvider,
        ILogger<AuthenticationService> logger)
    {
        _client = client;
        _timeProvider = timeProvider;
        _logger = logger;

        _claims = [];
        _refreshToken = string.Empty;
        _identityToken = string.Empty;
        _accessToken = string.Empty;
        _retryDelay = InitialRetryDelay;
    }

    public bool IsSessionExpired => _isSessionExpired;

    public event EventHandler? SessionStateChanged;

    public async Task Login()
    {
        var result = await _client.Login();

        if (result.IsError)
            throw new AuthenticationException();

        await _tokenLock.WaitAsync();
        try
        {
            _claims = result.User.Claims;
            _refreshToken = result.RefreshToken;
            _identityToken = result.IdentityToken;
            _accessToken = result.AccessToken ?? string.Empty;
            _accessTokenExpiration = result.AccessTokenExpiration;

            ResetRetryDelay();
        }
        finally
        {
            _tokenLock.Release();
        }

        // Tokens are stored before this check, so a user without the permission claim gets
        // UnauthorizedException and the session flag is left as it was.
        if (!result.User.HasClaim(x => x.Type == "ralneren-permission" && x.Value == "UniConnect.Access"))
            throw new UnauthorizedException();

        SetSessionExpired(false);
    }

    public async Task Logout()
    {
        var result = await _client.Logout(_identityToken);

        if (result.IsError)
            throw new AuthenticationException();

        // Cleared under the lock, so a refresh in flight cannot store its tokens after this.
        await _tokenLock.WaitAsync();
        try
        {
            _claims = [];
            _refreshToken = string.Empty;
            _identityToken = string.Empty;
            _accessToken = string.Empty;
            _accessTokenExpiration = default;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public async Task<string> GetAccessToken()
    {
        await _tokenLock.WaitAsync();
        try
        {
            return await GetOrRefreshAccessToken();
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public string? GetUser()
    {
        // Null when no claim of that type exists, including after Logout.
        return _claims.FirstOrDefault(x => x.Type == "name")?.Value;
    }

    public string? GetTrunk()
    {
        return _claims.FirstOrDefault(x => x.Type == "ralneren-trunk")?.Value;
    }

    private async Task<string> GetOrRefreshAccessToken()
    {
        if (_isSessionExpired)
            throw new SessionExpiredException();

        var now = _timeProvider.GetUtcNow();

        // Example: for a token expiring at 12:00:30, a current time of 12:00:00 gives 12:01:00,
        // which is not valid, so a refresh is tried. At 11:58:00 the stored token is returned.
        if (IsAccessTokenValidAt(now + RefreshMargin))
            return _accessToken;

        if (string.IsNullOrEmpty(_refreshToken))
            throw new AuthenticationException();

        // Inside the back-off window no request is made. The current token is returned if it is
        // valid now, otherwise AuthenticationException is thrown.
        if (now < _nextRefreshAttempt)
            return GetAccessTokenValidAt(now);

        RefreshTokenResult result;
        try
        {
            result = await _client.RefreshToken(_refreshToken);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Access token refresh failed.");
            // Exceptions from the request are treated like error responses and go to back-off.
            return RetryLater(now);
        }

        if (!result.IsError)
        {
            StoreRefreshResult(result);
            return _accessToken;
        }

        // Only invalid_grant ends the session; other error codes are retried later.
        if (result.Error == InvalidGrantError)
        {
            _logger.LogWarning("The refresh token was rejected. The user must log in again.");
            ExpireSession();
            throw new SessionExpiredException();
        }

        _logger.LogWarning("Access token refresh failed: {Error}", result.Error);
        return RetryLater(now);
    }

    /// <summary>
    /// Schedules the next refresh attempt after the retry delay, doubles that delay up to its maximum
    /// and returns the current access token, or faults if it is no longer valid.
    /// </summary>
    private string RetryLater(DateTimeOffset now)
    {
        _nextRefreshAttempt = now + _retryDelay;
        _logger.LogInformation("Next access token refresh attempt in {Delay}.", _retryDelay);

        // Delays run 5, 10, 20, 40, 80 and 160 seconds, then stay at 300 seconds.
        _retryDelay = TimeSpan.FromTicks(Math.Min(_retryDelay.Ticks * 2, MaximumRetryDelay.Ticks));

        return GetAccessTokenValidAt(now);
    }

    private string GetAccessTokenValidAt(DateTimeOffset time)
    {
        if (IsAccessTokenValidAt(time))
            return _accessToken;

        throw new AuthenticationException();
    }

    private bool IsAccessTokenValidAt(DateTimeOffset time)
    {
        return !string.IsNullOrEmpty(_accessToken) && time < _accessTokenExpiration;
    }

    private void StoreRefreshResult(RefreshTokenResult result)
    {
        _accessToken = result.AccessToken ?? string.Empty;
        _accessTokenExpiration = result.AccessTokenExpiration;

        // A response without a new refresh or identity token keeps the previous one.
        if (!string.IsNullOrEmpty(result.RefreshToken))
            _refreshToken = result.RefreshToken;

        if (!string.IsNullOrEmpty(result.IdentityToken))
            _identityToken = result.IdentityToken;

        ResetRetryDelay();
    }

    private void ResetRetryDelay()
    {
        _retryDelay = InitialRetryDelay;
        // Clearing the next attempt time lets the following expiry trigger a refresh at once.
        _nextRefreshAttempt = default;
    }

    private void ExpireSession()
    {
        _refreshToken = string.Empty;
        _accessToken = string.Empty;
        _accessTokenExpiration = default;

        // Clearing the tokens as well as setting the flag means only a new Login restores access.
        SetSessionExpired(true);
    }

    private void SetSessionExpired(bool isSessionExpired)
    {
        // SessionStateChanged fires only on a real change.
        if (_isSessionExpired == isSessionExpired)
            return;

        _isSessionExpired = isSessionExpired;
        SessionStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
