using Avalonia.Controls;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Threading;
using Ralneren.Csta.UniConnect.Desktop.Localization;
using Ralneren.Csta.UniConnect.Desktop.Views;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.DomainServices.Formatting;
using Ralneren.Csta.UniConnect.Desktop.ViewModels;
using Ralneren.Csta.UniConnect.Desktop.Updates;
using Ralneren.Csta.UniConnect.Desktop.TelProtocol;
using Ralneren.Csta.UniConnect.Desktop.Notifier;

namespace Ralneren.Csta.UniConnect.Desktop.Shell;

/// <summary>
/// Owns the application's windows and tray icon.
/// 
/// Lifecycle:
/// - No main window is created up front. A pre-login window is shown immediately so
///   the user always has a deterministic place to look.
/// - When state is loaded, the pre-login window is swapped out for the main window.
/// - The "Minimize" call hides the main window rather than quitting;
///   CloseApplication removes the tray icon and uses Shutdown.
///
/// Dialogs (notifications, update prompts, connection problems) are rendered by
/// <see cref="Notifier.Dialog"/>.
/// </summary>
internal sealed class AppShell : IMainForm
{
    private const string AppTitle = "Uni-Connect";

    /// <summary>
    /// The native window and tray icon.
    /// </summary>
    private const string IconUri = "avares://Uni-Connect.Desktop/Assets/uni-connect.ico";

    private readonly IAppState _appState;

    private readonly ISender _sender;

    private readonly ICstaClient _cstaClient;

    private readonly INumberFormatter _numberFormatter;

    private readonly IPowerEvents _powerEvents;

    private readonly ITelProtocolRegistrar _telProtocolRegistrar;

    private readonly IUpdateService _updateService;

    private readonly IServiceProvider _services;

    private readonly ILogger<AppShell> _logger;

    private PreLoginWindow? _preLogin;

    private MainWindow? _mainWindow;

    private TrayIcon? _trayIcon;

    private NativeMenuItem? _ringItem;

    private NativeMenuItem? _showItem;

    private NativeMenuItem? _exitItem;

    private DispatcherTimer? _clipboardTimer;

    /// <summary>
    /// A <c>tel:</c> number waiting for the main window to become ready (it arrived
    /// before login finished). Set on the dispatcher; consumed once <see cref="_mainWindow"/>
    /// exists.
    /// </summary>
    private string? _pendingTelUri;

    /// <summary>
    /// True while the OS is suspended. A sleeping machine drops the CSTA connection and
    /// the CSTA client fires its closed-alert — but then reconnects on resume, so the
    /// "connection lost" dialog during a power event is noise, not a warning.
    ///
    /// Set on suspend, cleared from a background task after the resume reconnect and
    /// read on the dispatcher (<c>NotifyOnConnectionClosed</c>), hence volatile.
    /// </summary>
    private volatile bool _suspended;

    public AppShell(
        IAppState appState,
        ISender sender,
        ICstaClient cstaClient,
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
        _numberFormatter = numberFormatter;
        _powerEvents = powerEvents;
        _telProtocolRegistrar = telProtocolRegistrar;
        _updateService = updateService;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the desktop lifetime on each access; the cast assumes the app runs under the
    /// classic desktop lifetime, which every window swap and shutdown here relies on.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime Lifetime =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    public void Run()
    {
        // Subscribed before startup work is sent, so a Loaded raised by ApplicationStartedEvent
        // handling is never missed.
        _appState.Loaded += OnAppStateLoaded;

        // Any `telUri` delivered by another launch while we're open is forwarded
        // over the single-instance channel.
        SingleInstance.ActivationRequested += uri =>
            Dispatcher.UIThread.Post(() => OnActivationRequested(uri));
        // Listening starts before the protocol is claimed, so a second launch triggered by a
        // freshly registered link has a channel to forward to.
        SingleInstance.StartListening();

        // Claim the tel: protocol.
        _telProtocolRegistrar.Apply();

        // If the process itself was launched from a link, hold the number until the
        // main window exists — post-login there is no second activation event to
        // catch the one that launched us.
        _pendingTelUri = Lifetime.Args?.FirstOrDefault(TelUri.IsTelUri);

        // The second macOS half of tel:: a click while the app is already running
        // arrives as an Activated event with a URI, not as argv. Without this
        // the app just comes forward and the link is dropped.
        if (OperatingSystem.IsMacOS())
        {
            // The feature may be absent, in which case running-app link clicks on macOS are not
            // caught and only argv launches are handled.
            var activatable = Avalonia.Application.Current?.TryGetFeature<Avalonia.Controls.ApplicationLifetimes.IActivatableLifetime>();
            if (activatable is not null)
            {
                activatable.Activated += (_, e) =>
                {
                    // A bare re-activation (Dock icon, etc.) also comes through here.
                    if (e.Kind == Avalonia.Controls.ApplicationLifetimes.ActivationKind.Reopen)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(ActivateMainWindow);
                        return;
                    }

                    // Only OpenUri activations carrying a URI go on; any other kind is dropped
                    // here.
                    if (e is not Avalonia.Controls.ApplicationLifetimes.ProtocolActivatedEventArgs proto
                        || e.Kind != Avalonia.Controls.ApplicationLifetimes.ActivationKind.OpenUri)
                    {
                        return;
                    }

                    var uri = proto.Uri?.ToString();
                    if (!TelUri.IsTelUri(uri))
                    {
                        return;
                    }

                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Before login there is no main window; the link is parked and
                        // RevealMainWindow dials it. A newer link replaces an older parked one.
                        if (_mainWindow is null)
                        {
                            _pendingTelUri = uri; // picked up when the window is shown
                            return;
                        }

                        _ = HandleTelRequestAsync(uri!);
                    });
                };
            }
        }

        // Handlers are attached before Start so an event raised while starting is not lost.
        _updateService.UpdateReady += OnUpdateReady;
        _powerEvents.Suspending += OnSuspending;
        _powerEvents.Resumed += OnResumed;
        _powerEvents.Start();

        SetupTray();

        _preLogin = new PreLoginWindow();
        // Setting MainWindow to the pre-login window keeps the lifetime pointing at a live window
        // until the main one replaces it.
        Lifetime.MainWindow = _preLogin;
        _preLogin.Show();

        // Startup handling can block for a long time; keep it off the dispatcher.
        Task.Run(async () =>
        {
            try
            {
                await _sender.Send(new ApplicationStartedEvent());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled error during application startup.");
            }
        });
    }

    private void OnAppStateLoaded(object? sender, EventArgs e)
    {
        // Replace the loading window with the main one.
        Dispatcher.UIThread.Post(RevealMainWindow);
    }

    private void OnUpdateReady(object? sender, UpdateReadyEventArgs e)
    {
        // Posted because UpdateReady may fire off the UI thread and the dialog must run on the
        // dispatcher.
        Dispatcher.UIThread.Post(async () =>
        {
            var install = await Dialog.ConfirmAsync(
                Localizer.Translate("Update_Ready_Title"),
                Localizer.Format("Update_Ready_Message", e.Version),
                true);

            // The user's answer is passed through even when declined; the app closes only after an
            // accepted install.
            _updateService.ApplyPendingUpdate(install);
            if (install)
            {
                CloseApplication();
            }
        });
    }

    private void OnSuspending(object? sender, EventArgs e)
    {
        _logger.LogInformation("Machine is suspending — the CSTA connection will drop and reconnect on resume.");
        // Only flags the state; the reconnect is driven from OnResumed, not here.
        _suspended = true;
    }

    private void OnResumed(object? sender, EventArgs e)
    {
        // Reconnect runs off the dispatcher because ConnectWithRetry may retry for a long time.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Machine resumed from sleep — reconnecting CSTA session.");

                // Monitoring is re-established after a successful connection, since a new session
                // has no monitored device.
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
                // Cleared in finally so a failed reconnect still lets later connection-lost alerts
                // through.
                _suspended = false;
            }
        });
    }

    private void RevealMainWindow()
    {
        // RevealMainWindow can run more than once (each Loaded event); the window and its Closing
        // handler are created only the first time.
        if (_mainWindow is null)
        {
            _mainWindow = new MainWindow
            {
                DataContext = _services.GetRequiredService<ShellViewModel>(),
                Icon = TryLoadIcon(),
            };

            // Always swallow the close button while the tray icon exists: quitting has
            // a single deliberate path (tray → Exit). CloseApplication disposes the tray
            // first, which lets the close through.
            _mainWindow.Closing += (_, args) =>
            {
                if (_trayIcon is not null)
                {
                    args.Cancel = true;
                    _mainWindow.Hide();
                }
            };
        }

        // The lifetime's MainWindow is switched before the pre-login window closes so the app is
        // not left without a main window.
        Lifetime.MainWindow = _mainWindow;
        _mainWindow.Show();
        _mainWindow.Activate();
        _preLogin?.Close();
        _preLogin = null;

        // Cleared before dialing so a re-entrant reveal cannot dial the same number twice.
        if (_pendingTelUri is not null)
        {
            var uri = _pendingTelUri;
            _pendingTelUri = null;
            _ = HandleTelRequestAsync(uri);
        }
    }

    /// <summary>
    /// A second <c>Uni-Connect.exe</c> was launched, possibly with a <c>tel:</c> link;
    /// a link is handled as a call request, anything else brings the window forward.
    /// </summary>
    private void OnActivationRequested(string uri)
    {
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
            return;
        }

        ActivateMainWindow();
    }

    /// <summary>
    /// Confirm, then call. The confirmation is deliberate: <c>tel:</c> links are
    /// everywhere on a work PC and any document/browser can fire one, so the app
    /// never dials on a link alone.
    /// </summary>
    private async Task HandleTelRequestAsync(string uri)
    {
        var number = TelUri.TryParseNumber(uri);
        // A tel: link without a parseable number is logged and dropped with no dialog.
        if (string.IsNullOrEmpty(number))
        {
            _logger.LogWarning("Ignoring tel: link with no dialable number: {Uri}", uri);
            return;
        }

        var confirmed = await Dialog.ConfirmAsync(
            AppTitle,
            Localizer.Format("Call_Confirm_Message", number),
            true);

        if (!confirmed)
        {
            _logger.LogInformation("User declined the tel: call to {Number}", number);
            return;
        }

        // Checked after confirmation, so the state is current when the user answers.
        if (_appState.ConnectionState != ConnectionStatus.Monitoring)
        {
            // No monitored station, nothing to dial from.
            await Dialog.ShowAsync(AppTitle, Localizer.Translate("Call_NotMonitoring_Message"), true);
            return;
        }

        try
        {
            // Run the number through the same formatting as the tray.
            var dialed = _numberFormatter.FormatNumber(number);
            _logger.LogInformation("Calling {Number} from tel: link", dialed);
            await _cstaClient.MakeCall(dialed);
        }
        catch (Exception ex)
        {
            // The raw number is logged and shown, not the formatted one, so the message matches
            // what the user confirmed.
            _logger.LogError(ex, "Failed to call {Number} from tel: link", number);
            await Dialog.ShowAsync(AppTitle, Localizer.Format("Call_Failed_Message", number), true);
        }
    }

    #region Tray

    private void SetupTray()
    {
        // Disabled until the clipboard timer finds a digits-only text.
        _ringItem = new NativeMenuItem(Localizer.Translate("Tray_Ring")) { IsEnabled = false };
        _ringItem.Click += (_, _) => RingFromClipboardAsync();

        _showItem = new NativeMenuItem(Localizer.Translate("Tray_Show"));
        _showItem.Click += (_, _) => ActivateMainWindow();

        _exitItem = new NativeMenuItem(Localizer.Translate("Tray_Exit"));
        _exitItem.Click += (_, _) => CloseApplication();

        // Re-apply the tray menu labels on a language switch; marshal onto the UI thread.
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
                    _ringItem,
                    new NativeMenuItemSeparator(),
                    _showItem,
                    _exitItem,
                }
            }
        };

        // The clipboard is polled once a second because the menu label shows the number before the
        // menu opens.
        _clipboardTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _clipboardTimer.Tick += (_, _) => UpdateRingLabelAsync();
        _clipboardTimer.Start();

        _trayIcon.Clicked += (_, _) => ActivateMainWindow();

        // Registering through the application's IconsProperty is what makes the tray icon appear.
        Application.Current!.SetValue(
            TrayIcon.IconsProperty,
            new TrayIcons { _trayIcon });
    }

    private void ActivateMainWindow()
    {
        if (_mainWindow is null)
        {
            // Nothing to show before login.
            return;
        }

        if (!_mainWindow.IsVisible)
        {
            _mainWindow.Show();
        }

        // Restores a minimized window; Show alone leaves it minimized.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    public void Minimize()
    {
        Dispatcher.UIThread.Post(() => _mainWindow?.Hide());
    }

    public void CloseApplication()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Tear the tray icon down *before* closing, or it survives the exit
            // as an orphan in the notification area.
            if (_trayIcon is not null)
            {
                // Hidden before Dispose; setting the field to null also lets the main window's
                // Closing handler allow the close.
                _trayIcon.IsVisible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            _preLogin?.Close();
            _preLogin = null;

            try
            {
                Lifetime.Shutdown();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Graceful shutdown was refused — exiting the process.");
                // Exit code 0 even on this fallback path, since the user asked to quit.
                Environment.Exit(0);
            }
        });
    }

    public void NotifyOnConnectionClosed()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The tooltip changes even while suspended, so it reflects the dropped link until
            // reconnect.
            if (_trayIcon is not null)
            {
                _trayIcon.ToolTipText = Localizer.Translate("Tray_ToolTip_Disconnected");
            }

            if (_suspended)
            {
                // Expected mid-suspend; the CSTA client reconnects on resume.
                _logger.LogInformation("CSTA connection closed while suspended; suppressing the alert (reconnect on resume).");
                return;
            }

            _logger.LogWarning("Connection to the CSTA server was closed.");
            // Not awaited; the alert shows without blocking the dispatcher callback.
            Dialog.ShowAsync(AppTitle, Localizer.Translate("Dialog_CstaConnectionLost"), false);
        });
    }

    private async Task UpdateRingLabelAsync()
    {
        // No main window before login means no TopLevel to read the clipboard from.
        if (_ringItem is null || _mainWindow is null)
        {
            return;
        }

        var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(_mainWindow)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        string? text;
        try
        {
            text = (await clipboard.TryGetTextAsync())?.Trim();
        }
        catch (Exception)
        {
            return; // clipboard locked by another process — try again next tick
        }

        // Only pure digits count; "+45 12" or a dash disables the ring item. Long numbers are cut
        // to 12 characters, e.g. a 14-digit text shows its first 12 followed by "...".
        if (!string.IsNullOrEmpty(text) && text.All(char.IsDigit))
        {
            _ringItem.Header = Localizer.Format("Tray_RingTo", Truncate(text, 12));
            _ringItem.IsEnabled = true;
        }
        else
        {
            _ringItem.Header = Localizer.Translate("Tray_Ring");
            _ringItem.IsEnabled = false;
        }
    }

    /// <summary>
    /// Re-reads the tray menu labels after a language switch; <see cref="SetupTray"/>
    /// only sets them once.
    /// </summary>
    private void ApplyTrayLanguage()
    {
        if (_showItem is not null)
        {
            _showItem.Header = Localizer.Translate("Tray_Show");
        }

        if (_exitItem is not null)
        {
            _exitItem.Header = Localizer.Translate("Tray_Exit");
        }

        // The tooltip is refreshed only when not monitoring; a monitoring tooltip is left as is.
        if (_trayIcon is not null && _appState.ConnectionState != ConnectionStatus.Monitoring)
        {
            _trayIcon.ToolTipText = Localizer.Translate("Tray_ToolTip_Disconnected");
        }
    }

    private static string Truncate(string value, int maxLength) =>
        value.Length > maxLength ? value[..maxLength] + "..." : value;

    /// <summary>
    /// Call whatever number is currently in the clipboard.
    /// </summary>
    private async Task RingFromClipboardAsync()
    {
        string? number = null;

        try
        {
            var clipboard = _mainWindow is null
                ? null
                : Avalonia.Controls.TopLevel.GetTopLevel(_mainWindow)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            var text = await clipboard.TryGetTextAsync();
            number = text?.Trim();

            // Same digits-only rule as the label, rechecked because the clipboard may have changed
            // since the last tick.
            if (string.IsNullOrEmpty(number) || !number.All(char.IsDigit))
            {
                await Dialog.ShowAsync(AppTitle, "Udklipsholderen indeholder ikke et gyldigt telefonnummer.", false);
                return;
            }

            var dialed = _numberFormatter.FormatNumber(number);
            _logger.LogInformation("Calling {number} from tray", dialed);
            await _cstaClient.MakeCall(dialed);
        }
        catch (Exception ex)
        {
            // number may still be null if reading the clipboard failed.
            _logger.LogError(ex, "Failed to call {number} from tray", number);
            await Dialog.ShowAsync(AppTitle, Localizer.Format("Call_Failed_Message", number), false);
        }
    }

    #endregion

    private static WindowIcon? TryLoadIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(IconUri));
            return new WindowIcon(stream);
        }
        catch (Exception)
        {
            // The icon is cosmetic; never let a missing asset block startup.
            return null;
        }
    }
}
