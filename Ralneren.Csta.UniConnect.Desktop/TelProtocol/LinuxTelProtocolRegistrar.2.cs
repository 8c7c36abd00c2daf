using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

/// <summary>
/// Registers <c>tel:</c> handling on Linux by installing an XDG "Desktop Entry" for the application
/// and making it the default handler for the <c>x-scheme-handler/tel</c> MIME type. The entry's
/// <c>Exec</c> line points back at this executable with the URI as the argument, so a <c>tel:</c>
/// link opens Uni-Connect. Everything is per-user and written under the user's own applications
/// directory — no administrator rights required.
/// </summary>
public sealed class LinuxTelProtocolRegistrar : ITelProtocolRegistrar
{
    /// <summary>Name of the desktop entry file we own — we rewrite it on every apply.</summary>
    private const string DesktopFileName = "uni-connect-tel.desktop";

    /// <summary>The MIME type that backs the freedesktop <c>tel:</c> URI scheme.</summary>
    private const string TelMimeType = "x-scheme-handler/tel";

    private readonly ILogger<LinuxTelProtocolRegistrar> _logger;

    public LinuxTelProtocolRegistrar(ILogger<LinuxTelProtocolRegistrar> logger) => _logger = logger;

    /// <summary>The user's applications directory, honouring <c>XDG_DATA_HOME</c>.</summary>
    private static string ApplicationsDirectory
    {
        get
        {
            // An empty or blank XDG_DATA_HOME is treated as unset, falling back to ~/.local/share
            // as the XDG spec prescribes.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

            return Path.Combine(dataHome, "applications");
        }
    }

    public void Apply()
    {
        try
        {
            Install();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install the tel: protocol handler.");
        }
    }

    private void Install()
    {
        // The Exec line needs the real executable path; without it no entry is written at all.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
        {
            _logger.LogWarning("Cannot register tel: handler — the executable path is unknown.");
            return;
        }

        // CreateDirectory does nothing if the directory already exists, so repeated applies are
        // harmless.
        Directory.CreateDirectory(ApplicationsDirectory);

        var desktopFile = Path.Combine(ApplicationsDirectory, DesktopFileName);
        // %u is the freedesktop field code for a single URI argument.
        var entry = "[Desktop Entry]\n"
                  + "Type=Application\n"
                  + "Name=Uni-Connect (tel)\n"
                  + "Comment=Ring op via Uni-Connect\n"
                  + "Exec=" + QuoteForExec(exe) + " %u\n"
                  + "Terminal=false\n"
                  + "NoDisplay=true\n"
                  + "StartupNotify=false\n"
                  + "MimeType=" + TelMimeType + ";\n";

        // Overwrites any earlier entry, so a moved executable is picked up on the next apply.
        File.WriteAllText(desktopFile, entry);
        _logger.LogInformation("Wrote tel: handler desktop entry to {Path}", desktopFile);

        // Refresh the desktop database and point the tel: MIME type at our entry. Both tools are
        // treated as best-effort — a missing tool must not crash.
        RunQuietly("update-desktop-database", ApplicationsDirectory);
        // Runs after the entry file exists, since xdg-mime refers to it by file name.
        RunQuietly("xdg-mime", "default", DesktopFileName, TelMimeType);
    }

    /// <summary>
    /// Quote a path for use inside a desktop-entry <c>Exec</c> value. Backslashes and double quotes
    /// are escaped and the whole path is wrapped in double quotes.
    /// </summary>
    private static string QuoteForExec(string path)
    {
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslashes just added for the quotes. Example: a"b becomes "a\"b".
        var escaped = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }

    /// <summary>Run an external tool, waiting briefly. Failures are logged, never thrown.</summary>
    private void RunQuietly(string fileName, params string[] arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each argument separately, so paths with spaces need no quoting.
            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument);

            using var process = Process.Start(psi);
            if (process is null)
                return;

            // After five seconds the tool is left running and only a warning is logged.
            if (!process.WaitForExit(milliseconds: 5000))
            {
                _logger.LogWarning("{Tool} did not finish in time.", fileName);
                return;
            }

            if (process.ExitCode != 0)
                _logger.LogWarning("{Tool} exited with code {Code}.", fileName, process.ExitCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not run '{Tool}'. Is xdg-utils installed?", fileName);
        }
    }
}
