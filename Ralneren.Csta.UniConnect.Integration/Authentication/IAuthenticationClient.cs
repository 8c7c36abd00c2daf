/*
 * Declares sign-in, sign-out by ID token, and renewal by refresh token, each returning its
 * IdentityModel.OidcClient result type.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public interface IAuthenticationClient
{
    Task<LoginResult> Login();
    Task<LogoutResult> Logout(String idToken);
    Task<RefreshTokenResult> RefreshToken(String refreshToken);
}
