/*
 * Classifies redirect URIs as literal loopback IP addresses and probes whether their port can be
 * bound.
 */
using System.Net;

namespace Ralneren.Csta.UniConnect.Integration.Authentication;

/// <summary>
/// Helpers for the loopback redirect URIs used by the native flow.
/// </summary>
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
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri)
            || !IPAddress.TryParse(uri.Host, out var address))
            return false;

        try
        {
            // Availability is tested by starting and stopping a listener. A SocketException, such
            // as the port being in use, reports false, and non-IP hosts report false without
            // probing.
            var listener = new System.Net.Sockets.TcpListener(address, uri.Port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }
}
