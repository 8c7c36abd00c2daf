namespace Ralneren.Csta.UniConnect.Desktop;

internal static class AccountManagementLink
{
    /// <summary>
    /// The account page of a sign-in server given as an absolute http(s) address, for example
    /// https://login.example/account; null for anything else.
    /// </summary>
    public static string? For(string? authenticationServer)
    {
        return Uri.TryCreate(authenticationServer, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? authenticationServer!.TrimEnd('/') + "/account"
            : null;
    }
}
