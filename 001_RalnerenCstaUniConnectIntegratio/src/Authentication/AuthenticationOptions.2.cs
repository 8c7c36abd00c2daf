namespace Ralneren.Csta.UniConnect.Integration.Authentication;

/// <summary>
/// Defaults apply when configuration leaves a property unset; both URI lists start empty.
/// </summary>
public sealed class AuthenticationOptions
{
    public string[] RedirectUris { get; set; } = [];
    public string[] PostLogoutRedirectUris { get; set; } = [];
    public string ClientId { get; set; } = "uniconnect";
    /// <summary>
    /// offline_access is what yields the refresh token that GetAccessToken depends on.
    /// </summary>
    public string Scope { get; set; } = "openid profile uniconnectApi uni-tel offline_access";
    public bool LoadProfile { get; set; } = true;
}
