/*
 * Holds OIDC client settings: redirect URI candidates, client id, requested scopes and whether the
 * user profile is loaded.
 */
namespace Ralneren.Csta.UniConnect.Integration.Authentication;

public sealed class AuthenticationOptions
{
    public string[] RedirectUris { get; set; } = [];
    public string[] PostLogoutRedirectUris { get; set; } = [];
    public string ClientId { get; set; } = "uniconnect";
    public string Scope { get; set; } = "openid profile uniconnectApi uni-tel offline_access";
    public bool LoadProfile { get; set; } = true;
}
