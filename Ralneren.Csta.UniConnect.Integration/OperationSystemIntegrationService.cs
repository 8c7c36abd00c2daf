using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration;

public sealed class OperationSystemIntegrationService(
    ILogger<OperationSystemIntegrationService> logger) : IOperationSystemIntegrationService
{
    private const string MacOpener = "/usr/bin/open";
    private const string LinuxOpener = "xdg-open";

    private static HostPlatform CurrentPlatform =>
        OperatingSystem.IsWindows() ? HostPlatform.Windows :
        OperatingSystem.IsMacOS() ? HostPlatform.MacOS :
        HostPlatform.Linux;

    internal static LaunchPlan BuildPlan(string target, bool isUrl, HostPlatform platform)
    {
        // A URL always goes through the OS URL handler, never an executable path that
        // happens to contain spaces.
        if (isUrl)
        {
            return platform switch
            {
                HostPlatform.Windows => new LaunchPlan(target, null, true, false),
                _ => new LaunchPlan(platform == HostPlatform.MacOS ? MacOpener : LinuxOpener, target,
                    false, false)
            };
        }

        var (file, remainder) = SplitCommandLine(target, platform);

        // The whole string has no arguments of its own. It may still be a document an
        // application is registered for (say, a spreadsheet named in a contact screen
        // rule), which macOS and Linux answer to the opener; on Windows the path is
        // started directly, exactly as it is. The opener gets the path without its quotes and
        // surrounding blanks.
        if (remainder is null && platform != HostPlatform.Windows)
        {
            return new LaunchPlan(platform == HostPlatform.MacOS ? MacOpener : LinuxOpener, file,
                false, false);
        }

        // A command line with arguments is passed on as one string, where the interior
        // spaces are the argument split.
        return new LaunchPlan(file, remainder, false, true);
    }

    /// <summary>
    /// Splits a command line into the executable and the unparsed remainder.
    /// </summary>
    /// <remarks>
    /// Splitting blindly on the first space would cut <c>C:\Program Files\X.exe /flag</c> apart,
    /// because an unquoted Windows path contains spaces. A leading quote is the direct
    /// signal and wins outright; otherwise the prefix up to each space is tried as a
    /// candidate executable, shortest first (<c>File.Exists</c> on the prefix), and the
    /// first one that resolves is the split point. Spaces before it survive as part of
    /// the executable path.
    /// </remarks>
    internal static (string File, string? Remainder) SplitCommandLine(
        string commandLine, HostPlatform platform)
    {
        var trimmed = commandLine.Trim();

        // Quoted explicitly: "C:\Program Files\X.exe" --arg, or just the quoted
        // executable on its own. The quote is always the split point.
        if (trimmed.StartsWith('"'))
        {
            var close = trimmed.IndexOf('"', 1);
            if (close > 0)
            {
                return (trimmed[1..close], NormaliseRemainder(trimmed[(close + 1)..]));
            }
        }

        // Walk the spaces from the first one: the shortest prefix that resolves is the
        // executable, and everything after it is the unparsed remainder handed over as
        // one command line, arguments and all.
        var firstSpace = -1;
        var spaceIndex = trimmed.IndexOf(' ');
        while (spaceIndex >= 0)
        {
            if (firstSpace < 0)
            {
                firstSpace = spaceIndex;
            }

            var candidate = trimmed[..spaceIndex];
            if (File.Exists(candidate) || (platform == HostPlatform.Windows && File.Exists(candidate + ".exe")))
            {
                return (candidate, NormaliseRemainder(trimmed[(spaceIndex + 1)..]));
            }

            spaceIndex = trimmed.IndexOf(' ', spaceIndex + 1);
        }

        // An unquoted path with spaces and no arguments, which exists as a whole.
        if (firstSpace >= 0 && File.Exists(trimmed))
        {
            return (trimmed, null);
        }

        // Nothing on disk to split on: a bare executable name resolved through PATH.
        // Split at the first space so program+flags keep their normal meaning.
        if (firstSpace >= 0)
        {
            return (trimmed[..firstSpace], NormaliseRemainder(trimmed[(firstSpace + 1)..]));
        }

        return (trimmed, null);
    }

    /// <summary>
    /// Returns the text after an executable as an argument list, or <c>null</c> when there
    /// is nothing after it worth passing along (absent or blank).
    /// </summary>
    /// <remarks>
    /// The surrounding whitespace is trimmed off rather than left in an argument, since a
    /// stray leading or trailing blank would hand the target application a bogus argument.
    /// </remarks>
    internal static string? NormaliseRemainder(string remainder)
    {
        remainder = remainder.Trim();
        return remainder.Length == 0 ? null : remainder;
    }

    public void ExecuteInShell(string filePath) => Launch(BuildPlan(filePath, isUrl: false, CurrentPlatform));

    public void ExecuteInBrowser(string url) => Launch(BuildPlan(url, isUrl: true, CurrentPlatform));

    private void Launch(LaunchPlan plan)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = plan.FileName,
                UseShellExecute = plan.UseShellExecute
            };

            if (plan.Argument is not null)
            {
                // A command line passes through as one string; anything else is a single
                // argument appended verbatim (.NET quotes what it has to).
                if (plan.ArgumentIsCommandLine)
                {
                    startInfo.Arguments = plan.Argument;
                }
                else
                {
                    startInfo.ArgumentList.Add(plan.Argument);
                }
            }

            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Could not launch {fileName} {argument}", plan.FileName, plan.Argument);
            throw;
        }
    }

    internal enum HostPlatform
    {
        Windows,
        MacOS,
        Linux
    }

    /// <summary>
    /// How a target string is split between what executes and what it is executed with.
    /// </summary>
    internal readonly record struct LaunchPlan(
        string FileName,
        string? Argument,
        bool UseShellExecute,
        bool ArgumentIsCommandLine);
}
