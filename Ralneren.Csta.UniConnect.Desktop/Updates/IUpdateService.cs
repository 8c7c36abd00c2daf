/*
 * Defines the update contract: a single call checks the feed and downloads a newer release, then
 * raises UpdateReady with that version. The caller later decides when to stage the update through
 * ApplyPendingUpdate and whether to restart.
 */
namespace Ralneren.Csta.UniConnect.Desktop.Updates;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Raised once a newer version has been downloaded and is ready to be applied.
/// </summary>
internal sealed class UpdateReadyEventArgs : EventArgs
{
    /// <summary>
    /// The version is stored as given; VelopackUpdateService passes the string form of the target
    /// release version.
    /// </summary>
    public UpdateReadyEventArgs(string version)
    {
        Version = version;
    }

    /// <summary>The version that was downloaded and is pending application.</summary>
    public string Version { get; }
}

/// <summary>
/// Checks for, downloads and applies application updates.
/// </summary>
internal interface IUpdateService
{
    /// <summary>
    /// Checks the update feed for a newer version and, if one is found, downloads it.
    /// This performs no UI or restart. Raises <see cref="UpdateReady"/> once a new version has been
    /// downloaded and is ready to be applied.
    /// </summary>
    /// <param name="cancellationToken">Cancels an in-flight download. The service itself applies no
    /// time budget — the caller chooses how long the download may take.</param>
    Task CheckAndApplyUpdatesAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised when an update has been downloaded and is pending application.
    /// </summary>
    event System.EventHandler<UpdateReadyEventArgs>? UpdateReady;

    /// <summary>
    /// Applies a pending update. With <paramref name="restart"/> the application is relaunched by the
    /// updater and this process is expected to exit; without it the new version applies on the next exit.
    /// Has no effect when there is no downloaded update pending.
    /// </summary>
    void ApplyPendingUpdate(bool restart);
}
