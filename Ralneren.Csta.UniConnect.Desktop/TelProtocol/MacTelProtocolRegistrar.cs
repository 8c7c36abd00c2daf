/*
 * Makes no system changes on macOS. Apply only logs that tel: handling comes from the app bundle
 * and that the user chooses the default handler.
 */
namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

using System.Runtime.Versioning;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Microsoft.Extensions.Logging;

/// <summary>
/// macOS tel: handling is provided declaratively by the app bundle's Info.plist
/// (CFBundleURLTypes for the "tel" scheme). No runtime registration is needed on macOS, so this
/// only logs the prerequisite. To make the application the default tel: handler the user
/// must choose it (System Settings) or accept the macOS prompt.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacTelProtocolRegistrar : ITelProtocolRegistrar
{
    private readonly ILogger<MacTelProtocolRegistrar> _logger;

    public MacTelProtocolRegistrar(ILogger<MacTelProtocolRegistrar> logger)
    {
        _logger = logger;
    }

    public void Apply()
    {
        // Each call writes one informational line and nothing else, so repeated calls have no
        // other effect.
        _logger.LogInformation(
            "tel: handling on macOS is provided declaratively by the app bundle (Info.plist CFBundleURLTypes); no runtime registration is needed. " +
            "To make Uni-Connect the default tel: handler, choose it in System Settings or accept the macOS prompt.");
    }
}
