/*
 * Backs the main settings window: it exposes the child settings view models and the commands for
 * save, start, logout, close, theme and language, and mirrors app state onto bound properties.
 * Three IAppState events are posted to the Avalonia UI thread before touching bindings: Loaded
 * enables Start, Changed enables Save, and ConnectionStateUpdated recolours the status brush and
 * re-evaluates Start. Theme and language choices are written to the configuration manager, applied
 * at once, and announced through the matching Is* properties. Starting connects, monitors and then
 * saves, so a successful start also persists pending edits.
 */
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.Desktop.Theming;
using Ralneren.Csta.UniConnect.DomainServices;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain;
using ConnectionStatus = Ralneren.Csta.UniConnect.Domain.ConnectionStatus;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels;

public sealed class ShellViewModel : ViewModelBase
{
    private readonly IAppState _appState;
    private readonly ICstaClient _cstaClient;
    private readonly IMessageBoxNotifier _notifier;
    private readonly IMainForm _mainForm;
    private readonly IAuthenticationService _authenticationService;
    private readonly IConfigurationManager _configurationManager;
    private readonly IKeyboardHook _keyboardHook;
    private readonly ILogger<ShellViewModel> _logger;

    /// <summary>
    /// Status colours shared by every instance; UpdateConnectionStatus picks one per connection
    /// state, and the view starts out showing Disconnected.
    /// </summary>
    private static readonly IBrush Connected = new SolidColorBrush(Color.Parse("#93C156"));
    private static readonly IBrush Connecting = new SolidColorBrush(Color.Parse("#F7C200"));
    private static readonly IBrush Disconnected = new SolidColorBrush(Color.Parse("#E72C51"));

    private bool _saveEnabled;
    /// <summary>
    /// Start is enabled before any state event arrives; Loaded sets it true again and connection
    /// updates can turn it off.
    /// </summary>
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
        DeploymentSettings deploymentSettings,
        ILogger<ShellViewModel> logger,
        ILoggerFactory loggerFactory)
    {
        _appState = appState;
        _cstaClient = cstaClient;
        _notifier = notifier;
        _mainForm = mainForm;
        _authenticationService = authenticationService;
        _configurationManager = configurationManager;
        _keyboardHook = keyboardHook;
        _logger = logger;

        Click2Dial = new Click2DialViewModel(appState);
        Popup = new PopupSettingsViewModel(appState, configurationManager, loggerFactory.CreateLogger<PopupSettingsViewModel>());
        Environment = new EnvironmentSettingsViewModel(appState, deploymentSettings.Environment);
        // The Environment tab is shown only for non-production deployments, and the value is fixed
        // at construction.
        ShowEnvironmentTab = !deploymentSettings.IsProduction;

        SaveCommand = new RelayCommand(Save);
        StartCommand = new AsyncRelayCommand(StartAsync);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        CloseCommand = new RelayCommand(() => _mainForm.CloseApplication());
        SetThemeCommand = new RelayCommand<string>(SetTheme);
        SetLanguageCommand = new RelayCommand<string>(SetLanguage);

        // The handlers stay attached for the life of IAppState; each Post defers the property
        // change to the UI thread whichever thread raises the event.
        _appState.Loaded += (_, _) => Dispatcher.UIThread.Post(() => StartEnabled = true);
        _appState.Changed += (_, _) => Dispatcher.UIThread.Post(() => SaveEnabled = true);
        _appState.ConnectionStateUpdated += (_, _) => Dispatcher.UIThread.Post(UpdateConnectionStatus);
    }

    public string Version { get; } = $"v{AppVersion.Current}";

    public Click2DialViewModel Click2Dial { get; }
    public PopupSettingsViewModel Popup { get; }
    public EnvironmentSettingsViewModel Environment { get; }
    public bool ShowEnvironmentTab { get; }
    public ICommand SaveCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SetThemeCommand { get; }
    public ICommand SetLanguageCommand { get; }

    /// <summary>
    /// Computed from configuration on each read, so bindings see a change only when SetTheme or
    /// SetLanguage raises PropertyChanged for them.
    /// </summary>
    public bool IsThemeSystem => _configurationManager.Theme == ThemeApplier.System;
    public bool IsThemeLight => _configurationManager.Theme == ThemeApplier.Light;
    public bool IsThemeDark => _configurationManager.Theme == ThemeApplier.Dark;

    public bool IsLanguageSystem => _configurationManager.Language == LanguageApplier.System;
    public bool IsLanguageDanish => _configurationManager.Language == LanguageApplier.Danish;
    public bool IsLanguageEnglish => _configurationManager.Language == LanguageApplier.English;

    public bool SaveEnabled { get => _saveEnabled; set => SetField(ref _saveEnabled, value); }
    public bool StartEnabled { get => _startEnabled; set => SetField(ref _startEnabled, value); }
    public IBrush ConnectionBrush { get => _connectionBrush; private set => SetField(ref _connectionBrush, value); }

    private void Save()
    {
        // Cleared first so Save stays disabled until IAppState raises Changed again.
        SaveEnabled = false;

        // The comparison runs before _appState.Save(), and is ordinal, so "Ctrl+F9" against
        // "ctrl+F9" counts as changed and triggers a rebind after saving.
        var hotkeyChanged = !string.Equals(_configurationManager.ShortKey, _appState.Hotkey, StringComparison.Ordinal);
        _appState.Save();

        if (hotkeyChanged)
            _keyboardHook.RebindHotkey();
    }

    private void SetTheme(string? theme)
    {
        // A null command parameter falls back to System; an unknown name such as "Sepia" is stored
        // as is, applied as the OS default, and leaves all three IsTheme flags false.
        var resolved = theme ?? ThemeApplier.System;
        _configurationManager.Theme = resolved;
        ThemeApplier.Apply(resolved);
        OnPropertyChanged(nameof(IsThemeSystem));
        OnPropertyChanged(nameof(IsThemeLight));
        OnPropertyChanged(nameof(IsThemeDark));
    }

    private void SetLanguage(string? language)
    {
        // Same null fallback as SetTheme; LanguageApplier then switches the cultures and refreshes
        // the localized text.
        var resolved = language ?? LanguageApplier.System;
        _configurationManager.Language = resolved;
        LanguageApplier.Apply(resolved);
        OnPropertyChanged(nameof(IsLanguageSystem));
        OnPropertyChanged(nameof(IsLanguageDanish));
        OnPropertyChanged(nameof(IsLanguageEnglish));
    }

    /// <summary>
    /// Connect, then monitor, then save; settings are persisted only once monitoring has started
    /// without error. A connection that is not established after the retries ends the method.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            // When ConnectWithRetry returns false nothing else runs and no message is shown.
            if (await _cstaClient.ConnectWithRetry())
            {
                await _cstaClient.MonitorDevice();
                Save();
            }
        }
        catch (Microsoft.AspNetCore.SignalR.HubException ex)
        {
            // A SignalR HubException gets the extension warning and closes the connection; any
            // other failure, including one from MonitorDevice or Save, shows the generic startup
            // error and leaves the connection as it is.
            _logger.LogError(ex, "Error while connecting to CSTA server");
            _notifier.ShowExtensionWarning();
            await _cstaClient.CloseConnection();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while starting monitoring");
            _notifier.ShowStartupError();
        }
    }

    private async Task LogoutAsync()
    {
        try
        {
            await _authenticationService.Logout();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while logging out");
        }

        // The application closes even when logout failed, after the error has been logged.
        _mainForm.CloseApplication();
    }

    private void UpdateConnectionStatus()
    {
        switch (_appState.ConnectionState)
        {
            case ConnectionStatus.Connected:
                ConnectionBrush = Connected;
                StartEnabled = false;
                break;
            case ConnectionStatus.Connecting:
                ConnectionBrush = Connecting;
                StartEnabled = false;
                break;
            default:
                ConnectionBrush = Disconnected;
                // In any state other than Connected or Connecting, Start is re-enabled only when
                // the phone number is valid.
                StartEnabled = _appState.IsPhoneNumberValid();
                break;
        }
    }
}
