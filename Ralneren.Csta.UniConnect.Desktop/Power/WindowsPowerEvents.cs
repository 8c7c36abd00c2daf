/*
 * Raises Suspending and Resumed from the Windows SystemEvents.PowerModeChanged notification after
 * Start subscribes to it.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.Power;

[SupportedOSPlatform("windows")]
public sealed class WindowsPowerEvents : IPowerEvents
{
    public event EventHandler? Suspending;
    public event EventHandler? Resumed;

    public void Start()
    {
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Any mode other than Suspend or Resume, such as a change in battery status, raises no
        // event.
        if (e.Mode == PowerModes.Suspend)
        {
            Suspending?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Mode == PowerModes.Resume)
        {
            Resumed?.Invoke(this, EventArgs.Empty);
        }
    }
}
