/*
 * Checks whether a redirect URI's host is a literal loopback IP address. It also tests whether
 * that URI's port can be bound right now. The result is only a momentary check.
 */
using System.Net;
using System.Net.Sockets;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

internal static class LoopbackPort
{
    public static bool IsLoopbackIp(string redirectUri)
    {
        return Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri)
            && IPAddress.TryParse(uri.Host, out var address)
            && IPAddress.IsLoopback(address);
    }

    public static bool IsAvailable(string redirectUri)
    {
        // URIs that are not absolute or whose host is not an IP literal count as unavailable.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri)
            || !IPAddress.TryParse(uri.Host, out var address))
        {
            return false;
        }

        try
        {
            // A URI without an explicit port uses the scheme default, for example 80 for http.
            var listener = new TcpListener(address, uri.Port);
            listener.Start();
            listener.Stop();

            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
