namespace Ralneren.Csta.UniConnect.Desktop.Updates;

/// <summary>
/// The update feed URL and release channel.
/// </summary>
internal sealed class UpdateManagerSettings
{
    /// <summary>URL of the feed the released builds are published to.</summary>
    public string? FeedUrl { get; set; }

    /// <summary>
    /// Release channel (e.g. <c>win-x64</c>, <c>linux-x64</c>, <c>osx-arm64</c>). When empty the channel
    /// is derived from the operating system at runtime.
    /// </summary>
    public string? Channel { get; set; }
}
