/*
 * Keeps an in-memory copy of the user's settings, read from IConfigurationManager in the
 * constructor, together with session data (trunk, user, integration options, connection state)
 * that is filled in later. The public settings can be edited freely, and only Save writes them
 * back to the configuration manager. Three events report changes: Initialize raises Loaded,
 * UpdateConnectionState raises ConnectionStateUpdated, and NotifyStateChanged raises Changed.
 * Because RemoveLeadingZero and Convert002Plus have private setters, Save writes back the values
 * read at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.Domain;

namespace Ralneren.Csta.UniConnect.DomainServices;
public sealed class AppState : IAppState
{
    /// <summary>
    /// Empty until Initialize stores the list it receives.
    /// </summary>
    public IEnumerable<string> IntegrationOptions { get; private set; } = Enumerable.Empty<string>();

    private readonly IConfigurationManager _configurationManager;

    public string PhoneNumber { get; set; }
    public string PopupOnExternalNumber { get; set; }
    public string PopupOnInternalNumber { get; set; }
    public string PopupOnHiddenNumber { get; set; }
    public bool StartMonitoringAutomatically { get; set; }
    public bool PopUpOnAnswer { get; set; }
    public string Hotkey { get; set; }
    public string Integration { get; set; }
    public string ApiServer { get; set; }
    public string AuthenticationServer { get; set; }

    /// <summary>
    /// Trunk and User stay null until Initialize runs; after that they are never null.
    /// </summary>
    public string? Trunk { get; private set; }
    public string? User { get; private set; }
    public ConnectionStatus ConnectionState { get; private set; }
    public bool RemoveLeadingZero { get; private set; }
    public bool Convert002Plus { get; private set; }

    public event EventHandler? Loaded;
    public event EventHandler? Changed;
    public event EventHandler? ConnectionStateUpdated;

    public AppState(IConfigurationManager configurationManager)
    {
        _configurationManager = configurationManager;

        // Stays Disconnected until UpdateConnectionState is called.
        ConnectionState = ConnectionStatus.Disconnected;

        PhoneNumber = _configurationManager.Extension;
        PopupOnExternalNumber = _configurationManager.PopUp;
        PopupOnInternalNumber = _configurationManager.PopUpInt;
        PopupOnHiddenNumber = _configurationManager.PopUpSup;
        StartMonitoringAutomatically = _configurationManager.AutoMonitor;
        PopUpOnAnswer = _configurationManager.PopUpOnAnswer;
        RemoveLeadingZero = _configurationManager.RemoveLeadingZero;
        Convert002Plus = _configurationManager.Convert002Plus;
        Hotkey = _configurationManager.ShortKey;
        Integration = _configurationManager.Integration;
        ApiServer = _configurationManager.ApiServer;
        AuthenticationServer = _configurationManager.AuthenticationServer;
    }

    public void UpdateConnectionState(ConnectionStatus state)
    {
        ConnectionState = state;

        ConnectionStateUpdated?.Invoke(this, EventArgs.Empty);
    }

    public void Initialize(string? domain, string? user, IEnumerable<string> integrationOptions)
    {
        // A null domain or user is stored as an empty string.
        Trunk = domain ?? string.Empty;
        User = user ?? string.Empty;
        IntegrationOptions = integrationOptions;

        // Raised after all three values are assigned, so Loaded handlers see the complete session
        // data.
        Loaded?.Invoke(this, EventArgs.Empty);
    }

    public bool IsPhoneNumberValid()
    {
        // Valid only when the value is non-blank and every character passes char.IsDigit. For
        // example, "1234" is valid, while "+49 30" is not because of the plus and the space.
        return !string.IsNullOrWhiteSpace(PhoneNumber)
            && PhoneNumber.All(c => char.IsDigit(c));
    }

    public void Save()
    {
        // Copies every setting back but raises no event; Changed fires only through
        // NotifyStateChanged.
        _configurationManager.Extension = PhoneNumber;
        _configurationManager.PopUp = PopupOnExternalNumber;
        _configurationManager.PopUpInt = PopupOnInternalNumber;
        _configurationManager.PopUpSup = PopupOnHiddenNumber;
        _configurationManager.AutoMonitor = StartMonitoringAutomatically;
        _configurationManager.PopUpOnAnswer = PopUpOnAnswer;
        _configurationManager.RemoveLeadingZero = RemoveLeadingZero;
        _configurationManager.Convert002Plus = Convert002Plus;
        _configurationManager.ShortKey = Hotkey;
        _configurationManager.Integration = Integration;
        _configurationManager.ApiServer = ApiServer;
        _configurationManager.AuthenticationServer = AuthenticationServer;
    }

    /// <summary>
    /// Nothing else here raises Changed, including the property setters and Save.
    /// </summary>
    public void NotifyStateChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
