/*
 * Backs the main window by building the child view models for click-to-dial, popup settings and
 * environment settings, and by exposing commands for saving, starting monitoring, re-login,
 * logout, closing, theme, language and account management. Events from the app state and the
 * authentication service are posted to the UI thread before they change bound properties. Start
 * first checks the session, then saves, connects with retry and monitors the device; errors are
 * logged and shown through the notifier. The connection state drives both the status brush and
 * whether Start is enabled.
 */
namespace Ralneren.Csta.UniConnect.Desktop.ViewModels;

using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralneren.Csta.UniConnect.Desktop.Theming;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Avalonia.Media;
using Avalonia.Threading;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.Domain;

public sealed class ShellViewModel : ViewModelBase {
    /// <summary>The application version, prefixed with "v".</summary>
    public string Version { get; } = "v" + AppVersion.Current;

    /// <summary>
    /// The three status brushes are static, so every instance shares them; UpdateConnectionStatus
    /// assigns one of them for each connection state.
    /// </summary>
    private static readonly IBrush Connected = new SolidColorBrush(Color.Parse("#93C156"));
    private static readonly IBrush Connecting = new SolidColorBrush(Color.Parse("#F7C200"));
    private static readonly IBrush Disconnected = new SolidColorBrush(Color.Parse("#E72C51"));

    private readonly IAppState _appState;
    private readonly ICstaClient _cstaClient;
    private readonly IMessageBoxNotifier _notifier;
    private readonly IMainForm _mainForm;
    private readonly IAuthenticationService _authenticationService;
    private readonly IConfigurationManager _configurationManager;
    private readonly IKeyboardHook _keyboardHook;
    private readonly ISender _sender;
    private readonly IOperationSystemIntegrationService _operationSystemIntegrationService;
    private readonly ILogger<ShellViewModel> _logger;
    /// <summary>
    /// Start begins enabled so it can be clicked before any Loaded event. The brush starts as
    /// Disconnected unless the constructor finds another connection state.
    /// </summary>
    private bool _saveEnabled;
    private bool _startEnabled = true;
    private IBrush _connectionBrush = Disconnected;

    public ShellViewModel(
        IAppState appState,
        ICstaClient cstaClient,
        IMessageBoxNotifier notifier,
        IMainForm mainForm,
        IAuthenticationService authenticationService,
        IConfigurationManager configurationManager,
        IKeyboardHook keyboardHook,
        ISender sender,
        IOperationSystemIntegrationService operationSystemIntegrationService,
        DeploymentSettings deploymentSettings,
        ILogger<ShellViewModel> logger,
        ILoggerFactory loggerFactory) {
        _appState = appState;
        _cstaClient = cstaClient;
        _notifier = notifier;
        _mainForm = mainForm;
        _authenticationService = authenticationService;
        _configurationManager = configurationManager;
        _keyboardHook = keyboardHook;
        _sender = sender;
        _operationSystemIntegrationService = operationSystemIntegrationService;
        _logger = logger;

        Click2Dial = new Click2DialViewModel(appState);
        Popup = new PopupSettingsViewModel(appState, configurationManager, loggerFactory.CreateLogger<PopupSettingsViewModel>());
        Environment = new EnvironmentSettingsViewModel(appState, deploymentSettings.Environment);
        ShowEnvironmentTab = !deploymentSettings.IsProduction;

        SaveCommand = new RelayCommand(Save);
        StartCommand = new AsyncRelayCommand(StartAsync);
        ReloginCommand = new RelayCommand(Relogin);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        CloseCommand = new RelayCommand(() => _mainForm.CloseApplication());
        SetThemeCommand = new RelayCommand<string>(SetTheme);
        SetLanguageCommand = new RelayCommand<string>(SetLanguage);
        // The predicate ties the command's CanExecute to whether an account management link exists
        // for the current authentication server.
        OpenAccountManagementCommand = new RelayCommand(OpenAccountManagement, () => AccountManagementAvailable);

        // Loaded re-enables Start, and any app-state change enables Save and applies the Start
        // rule to the changed extension. Each handler posts its work to the UI thread, so
        // PropertyChanged is raised there.
        _appState.Loaded += (_, _) => Dispatcher.UIThread.Post(() => StartEnabled = true);
        _appState.Changed += (_, _) => Dispatcher.UIThread.Post(() => {
            SaveEnabled = true;
            UpdateConnectionStatus();
        });
        _appState.ConnectionStateUpdated += (_, _) => Dispatcher.UIThread.Post(UpdateConnectionStatus);
        // Monitoring can start before the window is created; a connection made by then is shown
        // now, while Disconnected keeps the enabled Start.
        if (_appState.ConnectionState != ConnectionStatus.Disconnected) {
            UpdateConnectionStatus();
        }
        // IsSessionExpired has no backing field, so bindings refresh only when PropertyChanged is
        // raised for it here.
        _authenticationService.SessionStateChanged +=
            (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsSessionExpired)));
    }

    public Click2DialViewModel Click2Dial { get; }
    public PopupSettingsViewModel Popup { get; }
    public EnvironmentSettingsViewModel Environment { get; }

    /// <summary>
    /// True for every package except the production one; hides the Environment settings tab there.
    /// </summary>
    public bool ShowEnvironmentTab { get; }

    public ICommand SaveCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand ReloginCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetLanguageCommand { get; }
    public ICommand OpenAccountManagementCommand { get; }

    /// <summary>True only when the authentication server has a known account management page.</summary>
    public bool AccountManagementAvailable => AccountManagementLink.For(_appState.AuthenticationServer) is not null;

    public bool IsSessionExpired => _authenticationService.IsSessionExpired;
    /// <summary>
    /// These radio-state properties read the stored setting on each access. They refresh only when
    /// SetTheme or SetLanguage raises PropertyChanged for them.
    /// </summary>
    public bool IsThemeSystem => _configurationManager.Theme == ThemeApplier.System;
    public bool IsThemeLight => _configurationManager.Theme == ThemeApplier.Light;
    public bool IsThemeDark => _configurationManager.Theme == ThemeApplier.Dark;
    public bool IsLanguageSystem => _configurationManager.Language == LanguageApplier.System;
    public bool IsLanguageDanish => _configurationManager.Language == LanguageApplier.Danish;
    public bool IsLanguageEnglish => _configurationManager.Language == LanguageApplier.English;

    /// <summary>
    /// SaveEnabled becomes true on any app-state Changed event and false again when Save runs.
    /// </summary>
    public bool SaveEnabled { get => _saveEnabled; set => SetField(ref _saveEnabled, value); }
    public bool StartEnabled { get => _startEnabled; set => SetField(ref _startEnabled, value); }
    public IBrush ConnectionBrush { get => _connectionBrush; private set => SetField(ref _connectionBrush, value); }

    private void Save() {
        SaveEnabled = false;
        // The configured ShortKey is compared ordinally with the state's Hotkey before saving. For
        // example, "Ctrl+F1" against "Ctrl+F2" differ, so the hook is rebound once the save is
        // done; equal strings skip the rebind.
        var hotkeyChanged = !string.Equals(_configurationManager.ShortKey, _appState.Hotkey, StringComparison.Ordinal);
        _appState.Save();
        if (hotkeyChanged) {
            _keyboardHook.RebindHotkey();
        }
    }

    // Persist the choice, apply it via ThemeApplier and refresh the radio checks.
    private void SetTheme(string? theme) {
        // A null command parameter falls back to System.
        var value = theme ?? ThemeApplier.System;
        _configurationManager.Theme = value;
        ThemeApplier.Apply(value);
        // All three notifications are raised, so the radio that was checked before clears as well
        // as the new one being set.
        OnPropertyChanged(nameof(IsThemeSystem));
        OnPropertyChanged(nameof(IsThemeLight));
        OnPropertyChanged(nameof(IsThemeDark));
    }

    // Persist the choice and switch all UI text at runtime (see LanguageApplier).
    private void SetLanguage(string? language) {
        var value = language ?? LanguageApplier.System;
        _configurationManager.Language = value;
        LanguageApplier.Apply(value);
        OnPropertyChanged(nameof(IsLanguageSystem));
        OnPropertyChanged(nameof(IsLanguageDanish));
        OnPropertyChanged(nameof(IsLanguageEnglish));
    }

    // Opens the account management page of the authentication server in the default browser.
    private void OpenAccountManagement() {
        // The lookup is repeated instead of relying on CanExecute, and a null link returns without
        // doing anything.
        var url = AccountManagementLink.For(_appState.AuthenticationServer);
        if (url is null) {
            return;
        }

        try {
            // Failures to launch the browser are only logged; the user gets no message.
            _operationSystemIntegrationService.ExecuteInBrowser(url);
        } catch (Exception e) {
            _logger.LogError(e, "Error while opening the account management page");
        }
    }

    private async Task StartAsync() {
        // With an expired session Start starts a re-login and makes no connection attempt.
        if (_authenticationService.IsSessionExpired) {
            Relogin();
            return;
        }

        try {
            // The CSTA client monitors and dials the saved extension, so the settings are saved
            // first. Monitoring happens only after a successful connection; a false result ends
            // the method without any message.
            Save();
            var connectionEstablished = await _cstaClient.ConnectWithRetry();
            if (connectionEstablished) {
                await _cstaClient.MonitorDevice();
            }
        } catch (HubException e) {
            _logger.LogError(e, "Error while connecting to CSTA server");
            _notifier.ShowExtensionWarning();
            await _cstaClient.CloseConnection();
        } catch (Exception e) {
            _logger.LogError(e, "Error while starting monitoring");
            _notifier.ShowStartupError();
        }
    }

    private void Relogin() {
        // Fire-and-forget: kick the shared login off.
        _ = Task.Run(async () => {
            try {
                await _sender.Send(new ReloginRequestedEvent());
            } catch (Exception e) {
                _logger.LogError(e, "Unhandled error during login after an expired login session.");
            }
        });
    }

    private async Task LogoutAsync() {
        try {
            await _authenticationService.Logout();
        } catch (Exception e) {
            _logger.LogError(e, "Error while logging out");
        }
        // The application closes whether or not the logout threw.
        _mainForm.CloseApplication();
    }

    private void UpdateConnectionStatus() {
        // Connected, Monitoring and Connecting disable Start. Every other state enables Start only
        // when the phone number is valid; for example, Disconnected with an invalid number keeps Start
        // disabled.
        switch (_appState.ConnectionState) {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Monitoring:
                ConnectionBrush = Connected;
                StartEnabled = false;
                break;
            case ConnectionStatus.Connecting:
                ConnectionBrush = Connecting;
                StartEnabled = false;
                break;
            default:
                ConnectionBrush = Disconnected;
                StartEnabled = _appState.IsPhoneNumberValid();
                break;
        }
    }
}
