/*
 * Exposes the click-to-dial settings held in the shared app state to the view. Each setter writes
 * through to IAppState, calls NotifyStateChanged and then raises its own change notification, and
 * it skips all three when the value is unchanged. App-state events are posted to the Avalonia UI
 * thread before the view is told that Trunk, User or PhoneNumberEnabled may have changed.
 */
using System;
using System.Collections.Generic;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.Desktop.KeyHooks;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    public sealed class Click2DialViewModel : ViewModelBase
    {
        private readonly IAppState _appState;

        /// <summary>
        /// This is a fixed list of hotkey strings offered for selection; the Hotkey setter does not
        /// check that a value is one of them.
        /// </summary>
        public IReadOnlyList<string> HotkeyOptions { get; } = new[]
        {
            "CTRL+F2", "CTRL+F3", "CTRL+F4", "CTRL+F5", "CTRL+F6", "CTRL+F7",
            "CTRL+F8", "CTRL+F9", "CTRL+F10", "CTRL+F11", "CTRL+F12",
            "CTRL+D", "CTRL+R", "CTRL+T", "CTRL+U",
            "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
        };

        public Click2DialViewModel(IAppState appState)
        {
            _appState = appState;

            // Trunk and User only read app state, so their notifications are raised once loading
            // completes.
            _appState.Loaded += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(OnLoaded);
            _appState.ConnectionStateUpdated += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(PhoneNumberEnabled)));
        }

        public string Trunk => _appState.Trunk;
        public string User => _appState.User;

        public bool StartMonitoringAutomatically
        {
            get => _appState.StartMonitoringAutomatically;
            set
            {
                if (_appState.StartMonitoringAutomatically == value) return;
                _appState.StartMonitoringAutomatically = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public string PhoneNumber
        {
            get => _appState.PhoneNumber;
            set
            {
                if (_appState.PhoneNumber == value) return;
                _appState.PhoneNumber = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
            }
        }

        public string Hotkey
        {
            get => _appState.Hotkey;
            set
            {
                if (_appState.Hotkey == value) return;
                _appState.Hotkey = value;
                _appState.NotifyStateChanged();
                OnPropertyChanged();
                // ShowMacFnHint is computed from Hotkey, so it must be re-announced whenever
                // Hotkey changes.
                OnPropertyChanged(nameof(ShowMacFnHint));
            }
        }

        public bool ShowMacFnHint =>
            OperatingSystem.IsMacOS() && MacHotkey.RequiresFn(Hotkey);

        /// <summary>
        /// The number can be edited only while the connection is neither Connected nor Monitoring,
        /// and the ConnectionStateUpdated handler re-raises this property.
        /// </summary>
        public bool PhoneNumberEnabled =>
            _appState.ConnectionState is not (ConnectionStatus.Connected or ConnectionStatus.Monitoring);

        private void OnLoaded()
        {
            OnPropertyChanged(nameof(Trunk));
            OnPropertyChanged(nameof(User));
        }
    }
}
