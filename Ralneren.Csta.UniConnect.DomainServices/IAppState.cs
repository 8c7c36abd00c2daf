/*
 * Contract for the app-wide state that the handlers consult: editable preferences, connection
 * status, user and trunk identity, and events for load, change and connection updates. The relogin
 * handler reads ConnectionState and IsPhoneNumberValid to decide whether to reconnect, and the
 * hotkey handler dials only while ConnectionState is Monitoring.
 */
using System;
using System.Collections.Generic;
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices
{
    public interface IAppState
    {
        string PhoneNumber { get; set; }

        string PopupOnExternalNumber { get; set; }

        string PopupOnInternalNumber { get; set; }

        string PopupOnHiddenNumber { get; set; }

        bool StartMonitoringAutomatically { get; set; }

        bool PopUpOnAnswer { get; set; }

        string Hotkey { get; set; }

        string Integration { get; set; }

        IEnumerable<string> IntegrationOptions { get; }

        string ApiServer { get; set; }

        string AuthenticationServer { get; set; }

        /// <summary>
        /// Has no setter; UpdateConnectionState is the member declared for changing it.
        /// </summary>
        ConnectionStatus ConnectionState { get; }

        string Trunk { get; }

        string User { get; }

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
