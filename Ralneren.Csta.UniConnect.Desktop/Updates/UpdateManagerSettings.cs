namespace Ralneren.Csta.UniConnect.Desktop.Updates;

/// <summary>
/// Settings for the Velopack-backed update service.
/// </summary>
internal sealed class UpdateManagerSettings
{
    /// <summary>Base URL of the update feed (the folder Velopack publishes its release feed to).</summary>
    public string? FeedUrl { get; set; }

    /// <summary>
    /// Update channel to follow, e.g. <c>win-x64</c>, <c>osx-arm64</c>. When left empty the channel
    /// is derived from the running operating system (see <see cref="VelopackUpdateService"/>).
    /// </summary>
    public string? Channel { get; set; }
}
