/*
 * Contract for the shared application state: editable settings, connection details passed in
 * through Initialize, a connection status that is read-only here and updated through
 * UpdateConnectionState, and events that let views react to loading, setting changes and
 * connection updates.
 */
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices
{
    public interface IAppState
    {
        // Settings
        string PhoneNumber { get; set; }

        string PopupOnExternalNumber { get; set; }

        string PopupOnInternalNumber { get; set; }

        string PopupOnHiddenNumber { get; set; }

        bool StartMonitoringAutomatically { get; set; }

        bool PopUpOnAnswer { get; set; }

        /// <summary>
        /// Short-key, for instance "F10".
        /// </summary>
        string Hotkey { get; set; }

        string Integration { get; set; }

        IEnumerable<string> IntegrationOptions { get; }

        string ApiServer { get; set; }

        string AuthenticationServer { get; set; }

        ConnectionStatus ConnectionState { get; }

        string Trunk { get; }

        string User { get; }

        /// <summary>
        /// Read-only here, although IConfigurationManager exposes the same two flags as writable.
        /// </summary>
        bool RemoveLeadingZero { get; }

        bool Convert002Plus { get; }

        event EventHandler Loaded;

        event EventHandler Changed;
        event EventHandler ConnectionStateUpdated;

        void NotifyStateChanged();
        bool IsPhoneNumberValid();

        void Initialize(string domain, string user, IEnumerable<string> integrationOptions);

        void Save();

        void UpdateConnectionState(ConnectionStatus state);
    }
}
