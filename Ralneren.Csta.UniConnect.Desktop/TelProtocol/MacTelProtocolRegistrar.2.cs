using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

/// <summary>
/// <c>tel:</c> handling on macOS is declared by the app bundle itself through the
/// <c>CFBundleURLTypes</c> entry in <c>Info.plist</c>, so there is nothing to do at runtime —
/// this registrar simply logs the state.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacTelProtocolRegistrar : ITelProtocolRegistrar
{
    private readonly ILogger<MacTelProtocolRegistrar> _logger;

    public MacTelProtocolRegistrar(ILogger<MacTelProtocolRegistrar> logger) => _logger = logger;

    /// <summary>
    /// Only logs; the handler comes from the bundle's Info.plist, and the default handler is chosen
    /// by the user.
    /// </summary>
    public void Apply() => _logger.LogInformation(
        "tel: handling on macOS is provided declaratively by the app bundle (Info.plist CFBundleURLTypes); "
        + "no runtime registration is needed. To make Uni-Connect the default tel: handler, choose it in "
        + "System Settings or accept the macOS prompt.");
}
