/*
 * Maps each failure or warning the domain layer reports to a pair of localization keys, translates
 * the title and message, and hands both to Dialog.ShowBlocking, which waits for the user to close
 * the dialog only when it is called off the UI thread.
 */
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.Notifier;

/// <summary>
/// Avalonia-hosted message-box notifier for the desktop host. Presents modal
/// dialogs for domain warnings and connection/auth failures.
/// </summary>
public sealed class AvaloniaMessageBoxNotifier : IMessageBoxNotifier
{
    public void ShowAuthenticationError()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_LoginError_Title"),
            Localization.Localizer.Translate("Dialog_LoginError_Message"));
    }

    /// <summary>
    /// A failed login after an expired session is shown with the login-error texts.
    /// </summary>
    public void ShowReloginError()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_LoginError_Title"),
            Localization.Localizer.Translate("Dialog_LoginError_Message"));
    }

    /// <summary>
    /// Authorization failures get their own no-access texts, unlike the two login cases above,
    /// which share one pair.
    /// </summary>
    public void ShowAuthorizationError()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_NoAccess_Title"),
            Localization.Localizer.Translate("Dialog_NoAccess_Message"));
    }

    /// <summary>
    /// Pairs the startup-error title with a connection-specific message, so it shares its heading
    /// with ShowStartupError.
    /// </summary>
    public void ShowConnectionError()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_StartupError_Title"),
            Localization.Localizer.Translate("Dialog_ConnectionError_Message"));
    }

    /// <summary>
    /// Extension warnings are worded with the invalid-number texts.
    /// </summary>
    public void ShowExtensionWarning()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_InvalidNumber_Title"),
            Localization.Localizer.Translate("Dialog_InvalidNumber_Message"));
    }

    public void ShowStartupError()
    {
        Dialog.ShowBlocking(
            Localization.Localizer.Translate("Dialog_StartupError_Title"),
            Localization.Localizer.Translate("Dialog_StartupError_Message"));
    }
}
