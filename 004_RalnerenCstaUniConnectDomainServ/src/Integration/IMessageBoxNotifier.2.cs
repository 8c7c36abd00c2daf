namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// User-facing error dialogs for each failure category.
    /// </summary>
    public interface IMessageBoxNotifier
    {
        void ShowAuthenticationError();

        void ShowAuthorizationError();

        void ShowConnectionError();

        void ShowExtensionWarning();

        void ShowStartupError();
    }
}
