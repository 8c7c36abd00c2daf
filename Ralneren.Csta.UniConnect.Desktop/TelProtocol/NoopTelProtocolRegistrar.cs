/*
 * Stands in wherever no registration exists; Apply only writes a log line.
 */
namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Fallback for platforms without tel: protocol registration. Logs a single informational line and
/// does nothing so the application can run on any platform.
/// </summary>
public sealed class NoopTelProtocolRegistrar : ITelProtocolRegistrar
{
    private readonly ILogger<NoopTelProtocolRegistrar> _logger;

    public NoopTelProtocolRegistrar(ILogger<NoopTelProtocolRegistrar> logger)
    {
        _logger = logger;
    }

    public void Apply()
    {
        // Logged once per Apply call; nothing on the system changes.
        _logger.LogInformation("tel: protocol registration is not supported on this platform; the setting has no effect here.");
    }
}
