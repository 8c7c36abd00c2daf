/*
 * Fallback registrar for platforms without tel: support: Apply performs no registration and only
 * writes one information log entry, so callers can invoke it on any platform.
 */
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

/// <summary>
/// <c>tel:</c> registration is not supported on this platform.
/// </summary>
public sealed class NoopTelProtocolRegistrar : ITelProtocolRegistrar
{
    private readonly ILogger<NoopTelProtocolRegistrar> _logger;

    public NoopTelProtocolRegistrar(ILogger<NoopTelProtocolRegistrar> logger) => _logger = logger;

    public void Apply() => _logger.LogInformation(
        "tel: protocol registration is not supported on this platform; the setting has no effect here.");
}
