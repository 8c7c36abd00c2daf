using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.Power;

/// <summary>
/// Placeholder power-events source: no suspend/resume notifications, so machine
/// sleep/wake goes unhandled.
/// </summary>
public sealed class NoopPowerEvents : IPowerEvents
{
    /// <summary>
    /// Handlers are discarded, so subscribing never keeps a subscriber alive and neither event is
    /// ever raised.
    /// </summary>
    public event EventHandler? Suspending
    {
        add { }
        remove { }
    }

    public event EventHandler? Resumed
    {
        add { }
        remove { }
    }

    public void Start() { }
}
