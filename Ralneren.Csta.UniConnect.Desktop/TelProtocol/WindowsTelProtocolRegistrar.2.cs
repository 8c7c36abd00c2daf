using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

/// <summary>
/// Registers <c>tel:</c> handling on Windows through the <b>per-user</b> registry hive
/// (<c>HKEY_CURRENT_USER\Software\Classes</c>), so no administrator rights are required. The
/// protocol handler's open-command points back at this executable with the URI as its argument,
/// which routes a <c>tel:</c> link to Uni-Connect.
///
/// <para>
/// Beside the protocol handler itself this registrar also publishes an app capabilities block and
/// registers it under <c>HKCU\Software\RegisteredApplications</c>, so Uni-Connect can be chosen as
/// the <c>tel:</c> application in the Windows default-apps settings. The user's own choice is
/// never written directly.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsTelProtocolRegistrar : ITelProtocolRegistrar
{
    private const string ProgId = "Uni-Connect.Tel";
    private const string ProgIdKeyPath = @"Software\Classes\" + ProgId;
    private const string CapabilitiesKeyPath = @"Software\Uni-Connect\Capabilities";
    private const string RegisteredApplicationsKeyPath = @"Software\RegisteredApplications";
    private const string RegisteredApplicationName = "Uni-Connect";
    private const string LegacySchemeKeyPath = @"Software\Classes\tel";

    private readonly ILogger<WindowsTelProtocolRegistrar> _logger;

    public WindowsTelProtocolRegistrar(ILogger<WindowsTelProtocolRegistrar> logger) => _logger = logger;

    public void Apply()
    {
        try
        {
            Install();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install the tel: protocol handler.");
        }
    }

    private void Install()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
        {
            _logger.LogWarning("Cannot register tel: handler — the executable path is unknown.");
            return;
        }

        // Remove any handler written under the bare 'tel' key; the ProgId handler below replaces it.
        Registry.CurrentUser.DeleteSubKeyTree(LegacySchemeKeyPath, throwOnMissingSubKey: false);

        using (var progId = Registry.CurrentUser.CreateSubKey(ProgIdKeyPath)
            ?? throw new InvalidOperationException("Could not create the tel: ProgId registry key."))
        {
            // The default value is the display name for the ProgId.
            progId.SetValue(null, "Uni-Connect (tel)");
            progId.SetValue("FriendlyTypeName", RegisteredApplicationName);
            // Empty string is the required sentinel value that marks the scheme as a protocol.
            progId.SetValue("URL Protocol", string.Empty);

            using (var icon = progId.CreateSubKey("DefaultIcon")!)
                icon.SetValue(null, $"{exe},0");

            using (var command = progId.CreateSubKey(@"shell\open\command")!)
                command.SetValue(null, $"\"{exe}\" \"%1\"");
        }

        using (var caps = Registry.CurrentUser.CreateSubKey(CapabilitiesKeyPath)
            ?? throw new InvalidOperationException("Could not create the Uni-Connect Capabilities registry key."))
        {
            caps.SetValue("ApplicationName", RegisteredApplicationName);
            caps.SetValue("ApplicationDescription", "Ring op via Uni-Connect");

            using var associations = caps.CreateSubKey("URLAssociations")!;
            // Maps the tel scheme to the ProgId above, so the two names must stay in step.
            associations.SetValue(TelUri.Scheme, ProgId);
        }

        using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplicationsKeyPath)
            ?? throw new InvalidOperationException("Could not create the RegisteredApplications registry key."))
        {
            // Points at the capabilities key path, which makes the app selectable in the
            // default-apps settings without writing the user's choice.
            registered.SetValue(RegisteredApplicationName, CapabilitiesKeyPath);
        }

        _logger.LogInformation("Registered tel: handler (ProgId {ProgId}) -> {Exe}", ProgId, exe);
    }
}
