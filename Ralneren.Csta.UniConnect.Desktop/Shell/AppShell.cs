/*
 * Runs the desktop shell around a startup window, a main window and a tray icon. Run subscribes to
 * app-state, single-instance, macOS activation, update, power and session events. It then builds
 * the tray, shows the startup window and sends the startup request on the thread pool. When the
 * app state reports loaded, the main window replaces the startup window, and any tel: URI held in
 * _pendingTelUri is passed to HandleTelRequestAsync, which asks the user to confirm and dials only
 * while the device is monitored. Work raised on other threads is posted to the UI thread before it
 * touches windows or tray items. The _suspended flag, set by the power events, keeps
 * NotifyOnConnectionClosed quiet until OnResumed has reconnected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform; // AssetLoader
using Avalonia.Threading;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Ralneren.Csta.UniConnect.Desktop.Localization;
using Ralneren.Csta.UniConnect.Desktop.Notifier;
using Ralneren.Csta.UniConnect.Desktop.TelProtocol;
using Ralneren.Csta.UniConnect.Desktop.Updates;
using Ralneren.Csta.UniConnect.Desktop.ViewModels;
using Ralneren.Csta.UniConnect.Desktop.Views;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain;


namespace Ralneren.Csta.UniConnect.Desktop.Shell
{
    /// <summary>
    /// Owns the application window and tray icon.
    /// Mirrors the Windows <c>MainForm</c> closing/hiding semantics:
    /// closing the main window hides it instead of quitting while the tray icon is active.
    /// </summary>
    internal sealed class AppShell : IMainForm
    {
        /// <summary>
        /// Loaded by TryLoadIcon for both the main window and the tray icon; if the asset cannot be
        /// opened, the icon is simply null.
        /// </summary>
        private const string IconUri = "avares://Uni-Connect.Desktop/Assets/uni-connect.ico";
        /// <summary>
        /// Used as the title of the call and connection dialogs and as the initial tray tooltip.
        /// </summary>
        private const string AppTitle = "Uni-Connect";

        private readonly IAppState _appState;
        private readonly ISender _sender;
        private readonly ICstaClient _cstaClient;
        private readonly IAuthenticationService _authenticationService;
        private readonly INumberFormatter _numberFormatter;
        private readonly IPowerEvents _powerEvents;
        private readonly ITelProtocolRegistrar _telProtocolRegistrar;
        private readonly IUpdateService _updateService;
        private readonly IServiceProvider _services;
        private readonly ILogger<AppShell> _logger;

        /// <summary>
        /// Set in Run and cleared by RevealMainWindow or CloseApplication, whichever runs first;
        /// both close it before nulling it.
        /// </summary>
        private PreLoginWindow _preLogin;
        /// <summary>
        /// Null until the first RevealMainWindow; tel handling, clipboard polling and
        /// ActivateMainWindow all test it to know whether the UI is ready.
        /// </summary>
        private MainWindow _mainWindow;
        private TrayIcon _trayIcon;
        /// <summary>
        /// The tray items are kept in fields so later code can change their headers, visibility and
        /// enabled state in place.
        /// </summary>
        private NativeMenuItem _ringItem;
        private NativeMenuItem _reloginItem;
        private NativeMenuItem _showItem;
        private NativeMenuItem _exitItem;
        /// <summary>
        /// Ticks on the UI thread once a second to refresh the ring item from the clipboard.
        /// </summary>
        private DispatcherTimer _clipboardTimer;
        /// <summary>
        /// A tel: URI that arrived before the main window existed; RevealMainWindow consumes it
        /// once and clears it.
        /// </summary>
        private string _pendingTelUri;

        /// <summary>
        /// Volatile because it is set from the power-event source, cleared on a thread-pool task
        /// and read on the UI thread.
        /// </summary>
        private volatile bool _suspended;          // OS asleep: the connection drop is expected, not an alarm

        public AppShell(
            IAppState appState,
            ISender sender,
            ICstaClient cstaClient,
            IAuthenticationService authenticationService,
            INumberFormatter numberFormatter,
            IPowerEvents powerEvents,
            ITelProtocolRegistrar telProtocolRegistrar,
            IUpdateService updateService,
            IServiceProvider services,
            ILogger<AppShell> logger)
        {
            _appState = appState;
            _sender = sender;
            _cstaClient = cstaClient;
            _authenticationService = authenticationService;
            _numberFormatter = numberFormatter;
            _powerEvents = powerEvents;
            _telProtocolRegistrar = telProtocolRegistrar;
            _updateService = updateService;
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// Run assumes the classic desktop lifetime; under any other lifetime this cast throws.
        /// </summary>
        private static IClassicDesktopStyleApplicationLifetime Lifetime =>
            (IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime;

        /// <summary>
        /// Call once at startup on the UI thread. Only the first launch argument that
        /// TelUri.IsTelUri accepts is kept as the pending call, and null Args leaves it null. Every
        /// subscription is made before the startup request is sent at the end, so events raised
        /// while it runs already have handlers.
        /// </summary>
        public void Run()
        {
            // The main window is revealed once the application state has been loaded.
            _appState.Loaded += OnAppStateLoaded;

            // A second launch hands its tel: URI over here; show-and-focus for an empty one.
            SingleInstance.ActivationRequested += uri =>
                Dispatcher.UIThread.Post(() => OnActivationRequested(uri));
            // Listening starts only after ActivationRequested has a handler, so an early request
            // from a second launch is not dropped.
            SingleInstance.StartListening();

            // Re-apply the tel: handler each launch so a moved/updated install self-heals
            // (harmless when Uni-Connect is already the registered handler).
            _telProtocolRegistrar.Apply();

            // Click-to-call launch: the URI arrived as a launch argument.
            _pendingTelUri = Lifetime.Args?.FirstOrDefault(TelUri.IsTelUri);

            // macOS: a click while running arrives as an activation event, not a new
            // process — handle it in place (and re-show the window when the Dock icon
            // is used, which is reported as a Reopen activation).
            if (OperatingSystem.IsMacOS())
            {
                // The pattern match skips the subscription when the lifetime does not offer
                // activation.
                if (Application.Current?.TryGetFeature<IActivatableLifetime>() is { } macLifetime)
                {
                    macLifetime.Activated += (_, args) =>
                    {
                        // A Dock click never carries a URI, so it only brings the window back.
                        if (args.Kind == ActivationKind.Reopen)
                        {
                            Dispatcher.UIThread.Post(ActivateMainWindow);
                            return;
                        }

                        // Only OpenUri protocol activations carry a URI; every other kind is
                        // ignored.
                        if (args is not ProtocolActivatedEventArgs protocol
                            || args.Kind != ActivationKind.OpenUri)
                        {
                            return;
                        }

                        var uri = protocol.Uri?.ToString();
                        // Non-tel URIs, including a null one, are dropped without touching the
                        // window.
                        if (!TelUri.IsTelUri(uri))
                        {
                            return;
                        }

                        // The Activated handler may run off the UI thread, so the window check and
                        // any dialog run in a posted callback.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (_mainWindow is null)
                            {
                                // Cold-started via the activation: the confirm dialog
                                // must wait until the window exists to host it.
                                _pendingTelUri = uri;
                            }
                            else
                            {
                                // The task is discarded on purpose; HandleTelRequestAsync catches
                                // failures from the call itself.
                                _ = HandleTelRequestAsync(uri!);
                            }
                        });
                    };
                }
            }

            _updateService.UpdateReady += OnUpdateReady;
            _ = _updateService.CheckAndApplyUpdatesAsync();
            _appState.ConnectionStateUpdated += OnConnectionStateUpdated;
            _powerEvents.Suspending += OnSuspending;
            _powerEvents.Resumed += OnResumed;
            // The listener starts only after both handlers are attached, so the first sleep or
            // wake is not lost.
            _powerEvents.Start();

            // Subscribed before SetupTray, so OnSessionStateChanged must cope with a null
            // _reloginItem.
            _authenticationService.SessionStateChanged += OnSessionStateChanged;

            // The tray exists before any window, so the main window's Closing handler already
            // finds _trayIcon set and hides instead of closing.
            SetupTray();

            // Branded startup screen until the application state is loaded.
            _preLogin = new PreLoginWindow();
            // The startup window acts as the lifetime's main window until RevealMainWindow swaps
            // in the real one.
            Lifetime.MainWindow = _preLogin;
            _preLogin.Show();

            // Fire-and-forget on the thread pool: the startup handlers must not block
            // the UI event loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _sender.Send(new ApplicationStartedEvent());
                }
                catch (Exception ex)
                {
                    // A startup failure is only logged; nothing here reveals the main window
                    // afterwards.
                    _logger.LogError(ex, "Unhandled error during application startup.");
                }
            });
        }

        private void OnAppStateLoaded(object sender, EventArgs e)
        {
            // Loaded can be raised off the UI thread, because startup runs on the thread pool.
            Dispatcher.UIThread.Post(RevealMainWindow);
        }

        private void OnConnectionStateUpdated(object sender, EventArgs e)
        {
            // Once the extension is monitored again, the tray drops the disconnected tooltip.
            Dispatcher.UIThread.Post(() =>
            {
                if (_trayIcon is not null && _appState.ConnectionState == ConnectionStatus.Monitoring)
                {
                    _trayIcon.ToolTipText = AppTitle;
                }
            });
        }

        private void OnUpdateReady(object sender, UpdateReadyEventArgs e)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                var restart = await Dialog.ConfirmAsync(
                    Localizer.Translate("Update_Ready_Title"),
                    Localizer.Format("Update_Ready_Message", e.Version),
                    ownedByMainWindow: true);

                // The user's answer is passed through either way; declining passes false and the
                // app keeps running.
                _updateService.ApplyPendingUpdate(restart);

                // Restart right away — CloseApplication() removes the tray icon
                // and shuts the application down.
                if (restart)
                {
                    // CloseApplication posts its own work, so shutdown runs after this callback
                    // has finished.
                    CloseApplication();
                }
            });
        }

        // OS sleep/wake: the CSTA connection does not always survive sleep, so on resume
        // we reconnect explicitly. While suspended, a connection loss raises no alert.
        private void OnSuspending(object sender, EventArgs e)
        {
            _logger.LogInformation("Machine is suspending — the CSTA connection will drop and reconnect on resume.");
            // From here until OnResumed's finally block runs, a dropped connection raises no
            // alert.
            _suspended = true;
        }

        private void OnResumed(object sender, EventArgs e)
        {
            // The reconnect may retry for a while, so it runs on the thread pool instead of
            // blocking the power-event caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("Machine resumed from sleep — reconnecting CSTA session.");
                    // Monitoring is restarted only after a successful connect; a false result
                    // leaves the line unwatched and is not logged here.
                    if (await _cstaClient.ConnectWithRetry())
                    {
                        await _cstaClient.MonitorDevice();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to reconnect after resume.");
                }
                finally
                {
                    // Cleared in finally, so after a failed or thrown reconnect, later connection
                    // losses alert again.
                    _suspended = false;
                }
            });
        }

        // ---- Session expiry ----
        //
        // The tray's re-login item follows the session state; on expiry the user is asked
        // to log in again.
        private void OnSessionStateChanged(object sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // The state is read when the posted callback runs, not when the event was raised,
                // so rapid changes settle on the latest value.
                var expired = _authenticationService.IsSessionExpired;
                // The event can arrive before SetupTray has created the item.
                if (_reloginItem is not null)
                {
                    _reloginItem.IsVisible = expired;
                }

                if (!expired)
                {
                    return;
                }

                _logger.LogWarning("The login session has expired. Asking the user to log in again.");
                if (await Dialog.ConfirmAsync(
                        AppTitle,
                        Localizer.Translate("Dialog_SessionExpired_Message"),
                        ownedByMainWindow: true))
                {
                    // Declining leaves the tray re-login item visible as a second way to log in.
                    RequestRelogin();
                }
            });
        }

        private void RequestRelogin()
        {
            // Login handling runs off the UI thread; failures are only logged, and the tray item
            // stays available to retry.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _sender.Send(new ReloginRequestedEvent());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled error during login after an expired login session.");
                }
            });
        }

        private void RevealMainWindow()
        {
            // Built on the first call only; later calls re-show the same window and its view
            // model.
            if (_mainWindow is null)
            {
                _mainWindow = new MainWindow
                {
                    DataContext = _services.GetRequiredService<ShellViewModel>(),
                    Icon = TryLoadIcon()
                };

                // Mirror Windows: while the tray icon is active, closing the window just
                // hides it.
                _mainWindow.Closing += (_, args) =>
                {
                    // Once CloseApplication has nulled _trayIcon, closing is no longer cancelled,
                    // so Shutdown can close the window.
                    if (_trayIcon is not null)
                    {
                        args.Cancel = true;
                        _mainWindow.Hide();
                    }
                };
            }

            // The lifetime points at the new window before the startup window closes.
            Lifetime.MainWindow = _mainWindow;
            _mainWindow.Show();
            _mainWindow.Activate();

            _preLogin?.Close();
            _preLogin = null;

            // A tel: link that cold-started the app was waiting for the window.
            var pending = _pendingTelUri;
            if (pending is not null)
            {
                // Cleared before dialing so a later reveal cannot dial the same link twice.
                _pendingTelUri = null;
                _ = HandleTelRequestAsync(pending);
            }
        }

        private void OnActivationRequested(string uri)
        {
            // Anything that is not a tel: URI, including the empty string a plain second launch
            // sends, just brings the window forward.
            if (TelUri.IsTelUri(uri))
            {
                // Before the main window exists the link waits for it, as on the macOS path.
                if (_mainWindow is null)
                {
                    _pendingTelUri = uri;
                }
                else
                {
                    _ = HandleTelRequestAsync(uri);
                }
            }
            else
            {
                ActivateMainWindow();
            }
        }

        /// <summary>
        /// A tel: link was clicked somewhere (another app, or this window). Confirm with
        /// the user first, and only call while the device is monitored — otherwise show a
        /// friendly message instead.
        /// </summary>
        private async Task HandleTelRequestAsync(string uri)
        {
            // A null or empty parse result means there is nothing to dial, so the link is ignored
            // without a dialog.
            var number = TelUri.TryParseNumber(uri);
            if (string.IsNullOrEmpty(number))
            {
                _logger.LogWarning("Ignoring tel: link with no dialable number: {Uri}", uri);
                return;
            }

            // The user confirms before the connection is checked, so a refused call still gets an
            // explanation.
            if (!await Dialog.ConfirmAsync(
                    AppTitle,
                    Localizer.Format("Call_Confirm_Message", number),
                    ownedByMainWindow: true))
            {
                _logger.LogInformation("User declined the tel: call to {Number}", number);
                return;
            }

            // Calls go out only in the Monitoring state; any other state shows a message and dials
            // nothing.
            if (_appState.ConnectionState != ConnectionStatus.Monitoring)
            {
                await Dialog.ShowAsync(AppTitle, Localizer.Translate("Call_NotMonitoring_Message"), ownedByMainWindow: true);
                return;
            }

            try
            {
                // Formatting sits inside the try, so a formatter exception also ends in the
                // failure dialog.
                var formatted = _numberFormatter.FormatNumber(number);
                _logger.LogInformation("Calling {Number} from tel: link", formatted);
                await _cstaClient.MakeCall(formatted);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to call {Number} from tel: link", number);
                // The dialog shows the number as parsed, not the formatted one.
                await Dialog.ShowAsync(AppTitle, Localizer.Format("Call_Failed_Message", number), ownedByMainWindow: true);
            }
        }

        private void SetupTray()
        {
            // Starts disabled; the clipboard timer enables it once the clipboard holds only
            // digits.
            _ringItem = new NativeMenuItem(Localizer.Translate("Tray_Ring")) { IsEnabled = false };
            // The returned task is discarded; RingFromClipboardAsync catches its own failures.
            _ringItem.Click += (_, _) => RingFromClipboardAsync();


            // Re-login: shown only while the login session has expired.
            _reloginItem = new NativeMenuItem(Localizer.Translate("Tray_Relogin"))
            {
                IsVisible = _authenticationService.IsSessionExpired
            };
            _reloginItem.Click += (_, _) => RequestRelogin();

            _showItem = new NativeMenuItem(Localizer.Translate("Tray_Show"));
            _showItem.Click += (_, _) => ActivateMainWindow();

            _exitItem = new NativeMenuItem(Localizer.Translate("Tray_Exit"));
            _exitItem.Click += (_, _) => CloseApplication();

            // LanguageChanged may be raised on any thread, so the headers are updated in a posted
            // callback.
            Localizer.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(ApplyTrayLanguage);

            _trayIcon = new TrayIcon
            {
                Icon = TryLoadIcon(),
                ToolTipText = AppTitle,
                IsVisible = true,
                Menu = new NativeMenu
                {
                    Items =
                    {
                        _reloginItem,
                        _ringItem,
                        new NativeMenuItemSeparator(),
                        _showItem,
                        _exitItem
                    }
                }
            };

            // Each tick reads the clipboard again; UpdateRingLabelAsync skips ticks until the main
            // window exists.
            _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clipboardTimer.Tick += (_, _) => UpdateRingLabelAsync();
            _clipboardTimer.Start();

            _trayIcon.Clicked += (_, _) => ActivateMainWindow();

            // Registering the icon with the application is what makes it appear in the system
            // tray.
            Application.Current.SetValue(TrayIcon.IconsProperty, new TrayIcons { _trayIcon });
        }

        /// <summary>
        /// Show and focus the main window, whether it is hidden (tray mode) or already open.
        /// </summary>
        private void ActivateMainWindow()
        {
            // Before the first reveal there is no window, so tray Show and clicks do nothing.
            if (_mainWindow is null)
            {
                return;
            }

            if (!_mainWindow.IsVisible)
            {
                _mainWindow.Show();
            }

            // Restores a minimized window before focusing it.
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        /// <summary>
        /// Hides the main window to the system tray without quitting the app.
        /// </summary>
        public void Minimize()
        {
            // Posted so callers on any thread can hide the window; before the first reveal this
            // does nothing.
            Dispatcher.UIThread.Post(() =>
            {
                _mainWindow?.Hide();
            });
        }

        /// <summary>
        /// Shuts the whole application down (tray Exit menu item). If the lifetime refuses
        /// a graceful shutdown, force a process exit rather than freezing the UI.
        /// </summary>
        public void CloseApplication()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Remove the tray icon first so it does not linger after the shutdown.
                if (_trayIcon is not null)
                {
                    _trayIcon.IsVisible = false;
                    // Nulling the field also makes the main window's Closing handler stop
                    // cancelling, so Shutdown can close it.
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                // If the pre-login window is still up (closed before the main window was shown), close that too.
                _preLogin?.Close(); 
                _preLogin = null;
                try
                {
                    Lifetime.Shutdown();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Graceful shutdown was refused — exiting the process.");
                    // Used only when Shutdown throws; the process ends with exit code 0.
                    Environment.Exit(0);
                }
            });
        }

        public void NotifyOnConnectionClosed()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_trayIcon is not null)
                {
                    // The tooltip changes even when the alert below is suppressed.
                    _trayIcon.ToolTipText = Localizer.Translate("Tray_ToolTip_Disconnected");
                }

                // Sleep/wake: the connection loss is an expected consequence of the OS sleep,
                // not an error — suppress the alert and let OnResumed restore the connection.
                if (_suspended)
                {
                    _logger.LogInformation("CSTA connection closed while suspended; suppressing the alert (reconnect on resume).");
                    return;
                }

                // After session expiry the re-login prompt from OnSessionStateChanged stands in
                // for the connection alert.
                if (_authenticationService.IsSessionExpired)
                {
                    _logger.LogInformation("CSTA connection closed after the login session expired; the log-in-again prompt replaces the alert.");
                    return;
                }

                _logger.LogWarning("Connection to the CSTA server was closed.");
                // The dialog is not awaited, so the posted callback returns at once.
                _ = Dialog.ShowAsync(
                    AppTitle,
                    Localizer.Translate("Dialog_CstaConnectionLost"),
                    ownedByMainWindow: false);
            });
        }

        private async Task UpdateRingLabelAsync()
        {
            // The timer starts before the main window exists; those early ticks do nothing.
            if (_ringItem is null || _mainWindow is null)
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(_mainWindow);
            var clipboard = topLevel?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            string text;
            try
            {
                // Clipboard read errors end the tick quietly, and the item keeps its previous
                // label and state.
                text = (await clipboard.TryGetTextAsync())?.Trim();
            }
            catch (Exception)
            {
                return;
            }

            // Only non-empty all-digit text enables ringing: "12345678" qualifies, but "+45 1234"
            // fails on the plus and the space. Surrounding whitespace is trimmed first.
            if (!string.IsNullOrEmpty(text) && text.All(char.IsDigit))
            {
                // The label shows at most 12 digits, for example "123456789012" followed by "..."
                // for a 14-digit number.
                _ringItem.Header = Localizer.Format("Tray_RingTo", Truncate(text, 12));
                _ringItem.IsEnabled = true;
            }
            else
            {
                _ringItem.Header = Localizer.Translate("Tray_Ring");
                _ringItem.IsEnabled = false;
            }
        }

        private void ApplyTrayLanguage()
        {
            if (_reloginItem is not null)
            {
                _reloginItem.Header = Localizer.Translate("Tray_Relogin");
            }

            if (_showItem is not null)
            {
                _showItem.Header = Localizer.Translate("Tray_Show");
            }

            if (_exitItem is not null)
            {
                _exitItem.Header = Localizer.Translate("Tray_Exit");
            }

            // The disconnected tooltip is re-translated only while not monitoring, the state in
            // which it may be showing.
            if (_trayIcon is not null && _appState.ConnectionState != ConnectionStatus.Monitoring)
            {
                _trayIcon.ToolTipText = Localizer.Translate("Tray_ToolTip_Disconnected");
            }
        }

        /// <summary>
        /// Cuts to maxLength characters and appends "..." only when longer; "12345" with a limit of
        /// 12 is returned unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength) =>
            value.Length > maxLength ? value[..maxLength] + "..." : value;

        private async Task RingFromClipboardAsync()
        {
            string dialText = null;
            try
            {
                // The clipboard is read again at click time because it may have changed since the
                // last timer tick.
                var topLevel = _mainWindow is { } mw ? TopLevel.GetTopLevel(mw) : null;
                var clipboard = topLevel?.Clipboard;
                if (clipboard is null) return;

                dialText = (await clipboard.TryGetTextAsync())?.Trim();
                // Uses the same all-digits rule as the tray label.
                if (string.IsNullOrEmpty(dialText) || !dialText.All(char.IsDigit))
                {
                    await Dialog.ShowAsync(AppTitle, "Udklipsholderen indeholder ikke et gyldigt telefonnummer.", ownedByMainWindow: false);
                    return;
                }

                var formattedDial = _numberFormatter.FormatNumber(dialText);
                _logger.LogInformation("Calling {number} from tray", formattedDial);

                await _cstaClient.MakeCall(formattedDial);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to call {number} from tray", dialText);
                // dialText is still null here if the clipboard read itself threw.
                await Dialog.ShowAsync(AppTitle, Localizer.Format("Call_Failed_Message", dialText), ownedByMainWindow: false);

            }
        }

        private static WindowIcon TryLoadIcon()
        {
            try
            {
                // AssetLoader.Open throws when the asset is missing; the catch turns that into a
                // null icon, so the window and tray show without one.
                using var stream = AssetLoader.Open(new Uri(IconUri));
                return new WindowIcon(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
