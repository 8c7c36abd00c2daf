using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ralneren.Csta.UniConnect.Desktop;

/// <summary>
/// Ensures only one instance of the desktop application runs at a time.
/// Uses a Unix domain socket for inter-instance communication: a second invocation
/// connects, forwards any --tel payload, then exits silently.
/// </summary>
internal static class SingleInstance
{
    public const string MutexName = @"Global\UniConnect.Desktop.SingleInstance";

    /// <summary>Raised on the listener thread when another instance activates this one.</summary>
    public static event Action<string?>? ActivationRequested;

    /// <summary>
    /// Starts listening for activation signals from subsequent invocations.
    /// </summary>
    public static void StartListening()
    {
        StartSocketListener();
    }

    /// <summary>
    /// Sends an activation signal to the already-running instance, with an optional
    /// <c>--tel</c> payload. Best-effort — silently ignores failures.
    /// </summary>
    public static void SignalExistingInstance(string? payload = null)
    {
        SignalSocket(payload);
    }

    // ------------------------------------------------------------------
    // Socket path helpers
    // ------------------------------------------------------------------

    private static string SocketPath
    {
        get
        {
            var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // The listener and the sender must compute the same path. Both fall back to the temp
            // directory when XDG_RUNTIME_DIR is unset, blank or does not exist.
            if (string.IsNullOrWhiteSpace(runtimeDir) || !Directory.Exists(runtimeDir))
                runtimeDir = Path.GetTempPath();
            return Path.Combine(runtimeDir, "uni-connect-desktop.activate.sock");
        }
    }

    private static void StartSocketListener()
    {
        var path = SocketPath;
        var listener = new Thread(() =>
        {
            try
            {
                // A socket file left behind by an earlier run would make Bind fail.
                if (File.Exists(path))
                    File.Delete(path);

                using var server = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                server.Bind(new UnixDomainSocketEndPoint(path));
                // Up to 4 pending connections are queued.
                server.Listen(4);

                while (true)
                {
                    // Connections are handled one at a time. Subscribers run synchronously on this
                    // thread, so a slow handler delays the next activation.
                    using var conn = server.Accept();
                    try
                    {
                        var payload = ReadAll(conn);
                        // An empty message is reported as null, meaning activation without a payload.
                        ActivationRequested?.Invoke(string.IsNullOrEmpty(payload) ? null : payload);
                    }
                    catch (Exception)
                    {
                        // A failed read or handler loses this activation only; listening goes on.
                    }
                }
            }
            catch (Exception)
            {
                // Best-effort
            }
        })
        {
            // As a background thread, the listener does not keep the process alive at exit.
            IsBackground = true,
            Name = "SingleInstanceListener"
        };
        listener.Start();
    }

    private static void SignalSocket(string? payload)
    {
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            client.Connect(new UnixDomainSocketEndPoint(SocketPath));
            var bytes = Encoding.UTF8.GetBytes(payload ?? string.Empty);
            client.Send(bytes);
            // Shutdown ends the stream, which makes the listener's Receive return 0 so its read
            // completes.
            client.Shutdown(SocketShutdown.Both);
        }
        catch (Exception)
        {
            // Best-effort
        }
    }

    private static string ReadAll(Socket connection)
    {
        var buf = new byte[1024];
        var sb = new StringBuilder();
        int n;
        // Reads until the sender closes its side of the connection.
        while ((n = connection.Receive(buf)) > 0)
            sb.Append(Encoding.UTF8.GetString(buf, 0, n));
        return sb.ToString();
    }
}
