/*
 * Checks a Velopack feed for a newer release, downloads it, and later hands it to
 * WaitExitThenApplyUpdates when asked. CheckAndApplyUpdatesAsync must finish a successful download
 * before ApplyPendingUpdate has anything to do: only then are the manager and the update kept in
 * fields and UpdateReady raised with the target version string. A blank feed URL, or a process not
 * running from a Velopack install, ends the check early with an information log. Every failure in
 * either method, including an unsupported OS reported by ResolveChannel, is logged as a warning
 * instead of thrown.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;

namespace Ralneren.Csta.UniConnect.Desktop.Updates;

/// <summary>
/// Checks a Velopack feed for a newer release, downloads it when found, and stages it.
/// The staged update is applied once the process has exited.
/// </summary>
internal sealed class VelopackUpdateService : IUpdateService
{
    private readonly UpdateManagerSettings _settings;
    private readonly ILogger<VelopackUpdateService> _logger;

    /// <summary>
    /// Both stay null until a download completes, and ApplyPendingUpdate treats either being null
    /// as nothing pending.
    /// </summary>
    private UpdateManager? _manager;
    private UpdateInfo? _pendingUpdate;

    /// <inheritdoc />
    public event EventHandler<UpdateReadyEventArgs>? UpdateReady;

    public VelopackUpdateService(UpdateManagerSettings settings, ILogger<VelopackUpdateService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_settings.FeedUrl))
        {
            _logger.LogInformation("Update feed URL is not configured; skipping update check.");
            return;
        }

        try
        {
            var channel = ResolveChannel();
            _logger.LogInformation("Checking for updates on feed {FeedUrl} (channel {Channel}).", _settings.FeedUrl, channel);

            // The explicit channel makes the feed lookup use the resolved name, e.g. win-x64 on
            // Windows when the settings leave Channel blank.
            var options = new UpdateOptions { ExplicitChannel = channel };
            var manager = new UpdateManager(_settings.FeedUrl, options);

            if (!manager.IsInstalled)
            {
                _logger.LogInformation("Not running from a Velopack install; skipping update check.");
                return;
            }

            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // A later check that finds no update returns here, so a pending update stored by an
            // earlier check is kept.
            if (update is null)
            {
                _logger.LogInformation("Application is up to date.");
                return;
            }

            _logger.LogInformation("Update available: {Version}. Downloading…", update.TargetFullRelease.Version);
            await manager.DownloadUpdatesAsync(update, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Stored only after DownloadUpdatesAsync returns, so a failed or cancelled download
            // leaves nothing to apply and raises no UpdateReady.
            _manager = manager;
            _pendingUpdate = update;
            _logger.LogInformation("Update {Version} downloaded and ready to apply.", update.TargetFullRelease.Version);
            UpdateReady?.Invoke(this, new UpdateReadyEventArgs(update.TargetFullRelease.Version.ToString()));
        }
        catch (Exception ex)
        {
            // Updating is best-effort: a failed check must never block the application from starting.
            _logger.LogWarning(ex, "Update check failed.");
        }
    }

    /// <inheritdoc />
    public void ApplyPendingUpdate(bool restart)
    {
        if (_manager is null || _pendingUpdate is null)
            return;

        try
        {
            // Stages the update against the current process: the update is applied once this process
            // has exited, and — when requested — the application is relaunched afterwards.
            _manager.WaitExitThenApplyUpdates(_pendingUpdate, restart: restart);
            _logger.LogInformation(restart
                ? "Update {Version} will be applied and the app relaunched on exit."
                : "Update {Version} will be applied on next exit.", _pendingUpdate.TargetFullRelease.Version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stage the pending update.");
        }
    }

    /// <summary>
    /// A configured Channel always wins; otherwise the name comes from the OS check, and an
    /// unlisted OS throws, which the caller's catch turns into an "Update check failed" warning.
    /// </summary>
    private string ResolveChannel()
    {
        if (!string.IsNullOrWhiteSpace(_settings.Channel))
            return _settings.Channel;

        if (OperatingSystem.IsWindows())
            return "win-x64";
        if (OperatingSystem.IsMacOS())
            return "osx-arm64";
        if (OperatingSystem.IsLinux())
            return "linux-x64";

        throw new PlatformNotSupportedException("No update channel is defined for the current operating system.");
    }
}
