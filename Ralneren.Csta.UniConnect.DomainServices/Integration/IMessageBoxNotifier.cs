/*
 * User-facing notices; the relogin handler picks one per failure kind: authorization, hub, or
 * general relogin.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Integration;

public interface IMessageBoxNotifier
{
    void ShowAuthenticationError();

    void ShowReloginError();

    void ShowAuthorizationError();

    void ShowConnectionError();

    void ShowExtensionWarning();

    void ShowStartupError();
}
