/*
 * Opens a file or URL with the host operating system's default handler. Both public methods build
 * a LaunchPlan from the target, whether it is a URL, and the detected platform, then hand it to
 * Launch. On Windows, URLs go through shell execute and other targets through Interaction.Shell,
 * while macOS and other systems start a helper program with the target as its one argument. Launch
 * failures are logged and rethrown to the caller.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Integration
{
    /// <summary>
    /// Cross-platform implementation of OS shell and browser launching.
    /// Uses the shell on Windows, open on macOS, and xdg-open on Linux.
    /// </summary>
    public sealed class OperationSystemIntegrationService(ILogger<OperationSystemIntegrationService> logger) : IOperationSystemIntegrationService
    {
        private readonly ILogger<OperationSystemIntegrationService> _logger = logger;

        internal enum HostPlatform
        {
            Windows,
            MacOS,
            Linux
        }

        /// <summary>
        /// Any platform that is neither Windows nor macOS, such as FreeBSD, is reported as Linux
        /// and so gets the xdg-open plan.
        /// </summary>
        private static HostPlatform CurrentPlatform
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return HostPlatform.Windows;
                }
                else if (OperatingSystem.IsMacOS())
                {
                    return HostPlatform.MacOS;
                }
                else
                {
                    return HostPlatform.Linux;
                }
            }
        }

        internal readonly record struct LaunchPlan(
            string FileName,
            string? Argument,
            bool UseShellExecute,
            bool UseVisualBasicShell);

        /// <summary>
        /// Depends only on its arguments, so each platform's plan can be checked without starting a
        /// process; for example ("a.txt", false, MacOS) gives FileName "/usr/bin/open" with
        /// Argument "a.txt".
        /// </summary>
        internal static LaunchPlan BuildPlan(string target, bool isUrl, HostPlatform platform)
        {
            return platform switch
            {
                HostPlatform.Windows when isUrl =>
                    new LaunchPlan(target, null, UseShellExecute: true, UseVisualBasicShell: false),
                HostPlatform.Windows =>
                    new LaunchPlan(target, null, UseShellExecute: false, UseVisualBasicShell: true),
                HostPlatform.MacOS =>
                    new LaunchPlan("/usr/bin/open", target, UseShellExecute: false, UseVisualBasicShell: false),
                _ =>
                    new LaunchPlan("xdg-open", target, UseShellExecute: false, UseVisualBasicShell: false)
            };
        }

        public void ExecuteInShell(string filePath)
        {
            Launch(BuildPlan(filePath, isUrl: false, CurrentPlatform));
        }

        public void ExecuteInBrowser(string url)
        {
            Launch(BuildPlan(url, isUrl: true, CurrentPlatform));
        }

        private void Launch(LaunchPlan plan)
        {
            try
            {
                // Interaction.Shell runs FileName as a command line and returns without waiting;
                // Windows plans carry no Argument.
                if (plan.UseVisualBasicShell)
                {
                    Interaction.Shell(plan.FileName, AppWinStyle.NormalFocus, Wait: false);
                    return;
                }

                ProcessStartInfo startInfo = new(plan.FileName)
                {
                    UseShellExecute = plan.UseShellExecute,
                };

                // ArgumentList passes the target as a single argument, so a path with spaces is
                // not split.
                if (plan.Argument is not null)
                {
                    startInfo.ArgumentList.Add(plan.Argument);
                }

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original exception and stack trace for the caller after
                // logging.
                _logger.LogError(ex, "Could not launch {fileName} {argument}", plan.FileName, plan.Argument);
                throw;
            }
        }
    }
}
