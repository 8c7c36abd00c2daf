/*
 * Writes a hidden per-user desktop entry whose Exec line launches this executable with the URI. It
 * then runs update-desktop-database and xdg-mime to make that entry the default for
 * x-scheme-handler/tel. Apply catches anything thrown by Install. Run has its own catch, so a
 * missing or failing tool only logs a warning and the second tool still runs. The file is
 * overwritten on every run, so it follows the current ProcessPath.
 */
namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

using System;
using System.Diagnostics;
using System.IO;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Registers the application as the system default handler for <c>tel:</c> URIs on Linux by writing a
/// per-user desktop entry under <c>$XDG_DATA_HOME/applications</c>, refreshing the desktop database,
/// and pinning the default with <c>xdg-mime</c>. Per-user, non-elevated, idempotent, so it is safe to
/// apply on every startup. Uses PATH tools (<c>update-desktop-database</c>, <c>xdg-mime</c>).
/// </summary>
public sealed class LinuxTelProtocolRegistrar : ITelProtocolRegistrar
{
    /// <summary>
    /// This file name is also the id passed to xdg-mime default, so the two must match.
    /// </summary>
    private const string DesktopFileName = "uni-connect-tel.desktop";
    private const string TelMimeType = "x-scheme-handler/tel";

    private readonly ILogger<LinuxTelProtocolRegistrar> _logger;

    public LinuxTelProtocolRegistrar(ILogger<LinuxTelProtocolRegistrar> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Evaluated on each access: $XDG_DATA_HOME when set, otherwise ~/.local/share, each followed
    /// by "applications". For example, with the variable unset for user alice this gives
    /// /home/alice/.local/share/applications.
    /// </summary>
    private static string ApplicationsDirectory
    {
        get
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(dataHome))
            {
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            return Path.Combine(dataHome, "applications");
        }
    }

    public void Apply()
    {
        try
        {
            Install();
        } catch (Exception e) {
            _logger.LogError(e, "Failed to install the tel: protocol handler.");
        }
    }

    private void Install()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            _logger.LogWarning("Cannot register tel: handler — the executable path is unknown.");
            return;
        }

        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(ApplicationsDirectory);

        var desktopFilePath = Path.Combine(ApplicationsDirectory, DesktopFileName);
        // %u is the field code for a single URL, replaced with the tel: URI at launch. NoDisplay
        // keeps the entry out of menus, and the MimeType list ends with ';' as the list syntax
        // requires.
        var contents = "[Desktop Entry]\n"
            + "Type=Application\n"
            + "Name=Uni-Connect (tel)\n"
            + "Comment=Ring op via Uni-Connect\n"
            + "Exec=" + QuoteForExec(executablePath) + " %u\n"
            + "Terminal=false\n"
            + "NoDisplay=true\n"
            + "StartupNotify=false\n"
            + "MimeType=" + TelMimeType + ";\n";

        // Replaces any existing file completely, so stale Exec paths do not survive.
        File.WriteAllText(desktopFilePath, contents);
        _logger.LogInformation("Wrote tel: handler desktop entry to {Path}", desktopFilePath);

        // Rebuild the mime cache and pin the default so xdg-open resolves tel: to us.
        Run("update-desktop-database", ApplicationsDirectory);
        // Runs after the database rebuild, so the default points at an entry that is already
        // indexed.
        Run("xdg-mime", "default", DesktopFileName, TelMimeType);
    }

    /// <summary>
    /// Quotes a path for a desktop-entry <c>Exec=</c> line, escaping backslashes and double quotes.
    /// </summary>
    private static string QuoteForExec(string path)
    {
        // Backslashes are escaped first; doing quotes first would double the backslashes added for
        // them. For example, /opt/a"b becomes "/opt/a\"b".
        var escaped = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return "\"" + escaped + "\"";
    }

    private void Run(string fileName, params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            foreach (var argument in arguments)
            {
                // ArgumentList passes each argument separately with no shell parsing, so a
                // directory with spaces needs no quoting.
                startInfo.ArgumentList.Add(argument);
            }

            // Process.Start can return null; that case is treated as done, with no log.
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return;
            }

            // Waits at most 5000 ms; on timeout it logs and returns without reading the exit code.
            if (!process.WaitForExit(5_000))
            {
                _logger.LogWarning("{Tool} did not finish in time.", fileName);
                return;
            }

            // A nonzero exit code is only logged; registration carries on.
            if (process.ExitCode != 0)
            {
                _logger.LogWarning("{Tool} exited with code {Code}.", fileName, process.ExitCode);
            }
        } catch (Exception e) {
            // Also catches the exception thrown when the tool is not found on PATH.
            _logger.LogWarning(e, "Could not run '{Tool}'. Is xdg-utils installed?", fileName);
        }
    }
}
