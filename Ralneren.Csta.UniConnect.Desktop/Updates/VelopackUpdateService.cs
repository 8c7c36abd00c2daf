/*
 * Checks a Velopack feed, downloads a newer release and keeps the UpdateManager and the UpdateInfo
 * in two fields so ApplyPendingUpdate can stage that release later. Both fields are set only after
 * a download completes, so ApplyPendingUpdate does nothing until a check has succeeded. Every
 * failure inside the check is logged as a warning and swallowed, including cancellation and an
 * unsupported operating system in ResolveChannel.
 */
namespace Ralneren.Csta.UniConnect.Desktop.Updates;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack;

/// <summary>
/// Update service backed by Velopack.
/// </summary>
internal sealed class VelopackUpdateService : IUpdateService
{
    private readonly UpdateManagerSettings _settings;
    private readonly ILogger<VelopackUpdateService> _logger;
    /// <summary>
    /// These two fields are set together; while either is null, no update is pending.
    /// </summary>
    private UpdateManager? _manager;
    private UpdateInfo? _pendingUpdate;

    public VelopackUpdateService(UpdateManagerSettings settings, ILogger<VelopackUpdateService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    public event EventHandler<UpdateReadyEventArgs>? UpdateReady;

    public async Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Without a feed URL, no manager is created and updating is disabled.
        if (string.IsNullOrWhiteSpace(_settings.FeedUrl))
        {
            _logger.LogInformation("Update feed URL is not configured; skipping update check.");
            return;
        }

        try
        {
            // ResolveChannel can throw PlatformNotSupportedException; the catch below turns that
            // into a logged warning.
            var channel = ResolveChannel();
            _logger.LogInformation("Checking for updates on feed {FeedUrl} (channel {Channel}).", _settings.FeedUrl, channel);
            var updateManager = new UpdateManager(_settings.FeedUrl, new UpdateOptions
            {
                ExplicitChannel = channel,
            });

            if (!updateManager.IsInstalled)
            {
                _logger.LogInformation("Not running from a Velopack install; skipping update check.");
                return;
            }

            // A null result means the channel has no newer release. The cancellation token is not
            // passed to this call, only to the download.
            var newVersion = await updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (newVersion is null)
            {
                _logger.LogInformation("Application is up to date.");
                return;
            }

            _logger.LogInformation("Update available: {Version}. Downloading…", newVersion.TargetFullRelease.Version);
            // No progress callback is given. Cancelling the token ends up in the general catch.
            await updateManager.DownloadUpdatesAsync(newVersion, null, cancellationToken).ConfigureAwait(false);

            // The fields are assigned only after the download returns, so a failed or cancelled
            // later check leaves an earlier pending update in place.
            _manager = updateManager;
            _pendingUpdate = newVersion;

            _logger.LogInformation("Update {Version} downloaded and ready to apply.", newVersion.TargetFullRelease.Version);
            // Because of ConfigureAwait(false), this event may be raised on a thread-pool thread,
            // so UI subscribers must marshal it to the UI thread themselves.
            UpdateReady?.Invoke(this, new UpdateReadyEventArgs(newVersion.TargetFullRelease.Version.ToString()));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Update check failed.");
        }
    }

    public void ApplyPendingUpdate(bool restart)
    {
        if (_manager is null || _pendingUpdate is null)
        {
            return;
        }

        try
        {
            // Hands the downloaded release to Velopack, which applies it once this process exits.
            // Whether the app relaunches follows restart.
            _manager.WaitExitThenApplyUpdates(_pendingUpdate, silent: false, restart: restart);
            _logger.LogInformation(
                restart
                    ? "Update {Version} will be applied and the app relaunched on exit."
                    : "Update {Version} will be applied on next exit.",
                _pendingUpdate.TargetFullRelease.Version);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to stage the pending update.");
        }
    }

    /// <summary>
    /// Resolves the Velopack channel for the running operating system. An explicit
    /// <see cref="UpdateManagerSettings.Channel"/> always wins.
    /// </summary>
    private string ResolveChannel()
    {
        // An explicit channel wins; an empty or whitespace value counts as unset.
        if (!string.IsNullOrWhiteSpace(_settings.Channel))
        {
            return _settings.Channel;
        }

        // The channel names are fixed per operating system: Windows and Linux get x64 and macOS
        // gets arm64, whatever CPU the machine has.
        if (OperatingSystem.IsWindows())
        {
            return "win-x64";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "osx-arm64";
        }

        if (OperatingSystem.IsLinux())
        {
            return "linux-x64";
        }

        // This is reached only from inside the try block of CheckAndApplyUpdatesAsync, so it
        // surfaces only as a logged warning.
        throw new PlatformNotSupportedException("No update channel is defined for the current operating system.");
    }
}
