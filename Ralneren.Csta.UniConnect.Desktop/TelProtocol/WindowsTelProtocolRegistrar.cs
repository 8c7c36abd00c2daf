/*
 * Registers this executable for tel: links through per-user registry keys. It writes a ProgId with
 * its icon and open command, a Capabilities key that maps tel to that ProgId, and a
 * RegisteredApplications value that points at Capabilities. Each run deletes the old
 * Software\Classes\tel tree and then rewrites every value, so the command follows the ProcessPath
 * of the current run. Apply wraps Install, so any registry or IO failure is only logged.
 */
namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

using System;
using System.Runtime.Versioning;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

/// <summary>
/// Registers the application as the handler for <c>tel:</c> URIs on Windows by writing under
/// <c>HKEY_CURRENT_USER\Software\Classes</c>. Per-user, so it needs no elevation and never affects
/// other accounts. Idempotent — safe to apply on every startup. The per-user <c>UserChoice</c>
/// default is never touched.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTelProtocolRegistrar : ITelProtocolRegistrar
{
    /// <summary>
    /// This name ties Capabilities\URLAssociations\tel to the ProgId key written under
    /// Software\Classes.
    /// </summary>
    private const string ProgId = "Uni-Connect.Tel";
    private const string ProgIdKeyPath = @"Software\Classes\" + ProgId;
    private const string CapabilitiesKeyPath = @"Software\Uni-Connect\Capabilities";
    private const string RegisteredApplicationsKeyPath = @"Software\RegisteredApplications";
    private const string RegisteredApplicationName = "Uni-Connect";

    // Older versions registered HKCU\Software\Classes\tel directly as a scheme handler; that key is
    // redundant with the ProgId association above, so it is removed on Apply().
    private const string LegacySchemeKeyPath = @"Software\Classes\tel";

    private readonly ILogger<WindowsTelProtocolRegistrar> _logger;

    public WindowsTelProtocolRegistrar(ILogger<WindowsTelProtocolRegistrar> logger)
    {
        _logger = logger;
    }

    public void Apply()
    {
        try
        {
            Install();
        } catch (Exception e) {
            _logger.LogError(e, "Failed to install the tel: protocol handler.");
        }
    }

    private void Install()
    {
        // Without a process path no valid command can be written, so Install returns before it
        // changes anything, including the legacy key.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            _logger.LogWarning("Cannot register tel: handler — the executable path is unknown.");
            return;
        }

        // Remove the redundant legacy scheme handler on every Apply() so upgrades converge.
        Registry.CurrentUser.DeleteSubKeyTree(LegacySchemeKeyPath, throwOnMissingSubKey: false);

        // Both the executable path and the URI argument are quoted.
        var command = "\"" + executablePath + "\" \"%1\"";

        // ProgId: how a chosen association is launched — `URL Protocol` + shell/open/command.
        using (var progId = Registry.CurrentUser.CreateSubKey(ProgIdKeyPath)!)
        {
            // The ProgId key's default value is its display name.
            progId.SetValue(null, "Uni-Connect (tel)");
            progId.SetValue("FriendlyTypeName", RegisteredApplicationName);
            // An empty "URL Protocol" value is what makes Windows treat the key as a URL scheme
            // handler.
            progId.SetValue("URL Protocol", string.Empty);

            using (var icon = progId.CreateSubKey("DefaultIcon")!)
            {
                // ",0" selects the first icon resource inside the executable.
                icon.SetValue(null, executablePath + ",0");
            }

            using (var open = progId.CreateSubKey(@"shell\open\command")!)
            {
                // Both parts are quoted, so a path or URI containing spaces stays one argument.
                // For example, the command becomes "C:\Apps\Uni-Connect.exe" "%1", and Windows
                // replaces %1 with a link such as tel:12345678.
                open.SetValue(null, command);
            }
        }

        // Capabilities: declares which protocols we can serve (tel:).
        using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesKeyPath)!)
        {
            capabilities.SetValue("ApplicationName", RegisteredApplicationName);
            capabilities.SetValue("ApplicationDescription", "Ring op via Uni-Connect");

            using (var associations = capabilities.CreateSubKey("URLAssociations")!)
            {
                // Maps the tel scheme to the ProgId above; Windows reads this when it lists
                // candidate handlers.
                associations.SetValue("tel", ProgId);
            }
        }

        // RegisteredApplications: advertises the application and points at its Capabilities key.
        using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplicationsKeyPath)!)
        {
            // The value is the Capabilities path relative to HKEY_CURRENT_USER.
            registered.SetValue(RegisteredApplicationName, CapabilitiesKeyPath);
        }

        // Reached only when every registry write succeeded; an exception skips this log and is
        // reported by Apply instead.
        _logger.LogInformation("Registered tel: handler (ProgId {ProgId}) -> {Exe}", ProgId, executablePath);
    }
}
