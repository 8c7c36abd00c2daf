using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

/// <summary>
/// Returns library results unchanged; callers must inspect IsError.
/// </summary>
public interface IAuthenticationClient
{
    Task<LoginResult> Login();
    Task<LogoutResult> Logout(string idToken);
    Task<RefreshTokenResult> RefreshToken(string refreshToken);
}
