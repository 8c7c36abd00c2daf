namespace Ralneren.Csta.UniConnect.Desktop.Updates;

/// <summary>Raised when a Velopack update has been downloaded and is staged for relaunch.</summary>
internal sealed class UpdateReadyEventArgs : EventArgs
{
    /// <summary>
    /// Version is the target release version as text, taken from the downloaded update.
    /// </summary>
    public UpdateReadyEventArgs(string version) => Version = version;

    public string Version { get; }
}
