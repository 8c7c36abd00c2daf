/*
 * Runs the startup sequence when ApplicationStartedEvent is sent through MediatR. It logs in,
 * fetches the active integrations, fills AppState with them, installs the keyboard hook, and, if
 * automatic monitoring is set, connects and monitors the CSTA device and then minimizes the main
 * form. The exception type decides what happens on failure. Authentication, authorization,
 * InvalidOperationException and any other unexpected error show a message and close the
 * application. A HubException only shows a warning and closes the CSTA connection, so the
 * application stays open.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain.Exceptions;


namespace Ralneren.Csta.UniConnect.DomainServices.Handlers;

/// <summary>
/// Carries no data; sending it is what starts the sequence.
/// </summary>
public sealed record ApplicationStartedEvent : IRequest;

public sealed class ApplicationStartedEventHandler : IRequestHandler<ApplicationStartedEvent>
{
    private readonly ILogger<ApplicationStartedEventHandler> _logger;
    private readonly IMainForm _mainForm;
    private readonly ICstaClient _cstaClient;
    private readonly IThirdPartyClient _thirdPartyClient;
    private readonly IKeyboardHook _keyboardHook;
    private readonly IAppState _appState;
    private readonly IConfigurationManager _configurationManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly IMessageBoxNotifier _messageBoxNotifier;

    public ApplicationStartedEventHandler(
        ILogger<ApplicationStartedEventHandler> logger,
        IMainForm mainForm,
        ICstaClient cstaClient,
        IThirdPartyClient thirdPartyClient,
        IKeyboardHook keyboardHook,
        IAppState appState,
        IConfigurationManager configurationManager,
        IAuthenticationService authenticationService,
        IMessageBoxNotifier messageBoxNotifier)
    {
        _logger = logger;
        _mainForm = mainForm;
        _cstaClient = cstaClient;
        _thirdPartyClient = thirdPartyClient;
        _keyboardHook = keyboardHook;
        _appState = appState;
        _configurationManager = configurationManager;
        _authenticationService = authenticationService;
        _messageBoxNotifier = messageBoxNotifier;
    }

    // Bounds how long shutdown waits for the best-effort logout.
    private static readonly TimeSpan LogoutShutdownTimeout = TimeSpan.FromSeconds(5);

    public async Task Handle(ApplicationStartedEvent request, CancellationToken cancellationToken)
    {
        try
        {
            // Login has to finish before GetTrunk and GetUser are read below.
            await _authenticationService.Login();
            // Passes default, so the handler's cancellation token does not reach this call.
            var integrations = await _thirdPartyClient.GetActiveIntegrationsAsync(default);
            _appState.Initialize(_authenticationService.GetTrunk(), _authenticationService.GetUser(), integrations);

            _logger.LogInformation($"Authentication Server: {_configurationManager.AuthenticationServer}");
            _logger.LogInformation($"Api Server: {_configurationManager.ApiServer}");
            _logger.LogInformation($"User: {_appState.User}");
            _logger.LogInformation($"Domain: {_appState.Trunk}{_configurationManager.DomainSuffix}");
            _logger.LogInformation($"Extension: {_appState.PhoneNumber}");
            _logger.LogInformation($"PopUp Url: {_appState.PopupOnExternalNumber}");

            // The hook is installed whether or not monitoring starts automatically.
            _keyboardHook.HookKeyboard();

            // This value came from AutoMonitor when AppState was constructed.
            if (_appState.StartMonitoringAutomatically)
            {
                await _cstaClient.ConnectWithRetry();
                await _cstaClient.MonitorDevice();

                // Waits 1.5 seconds after monitoring starts before minimizing the form.
                await Task.Delay(1500);
                _mainForm.Minimize();
            }
        }
        catch (AuthenticationException ex)
        {
            _logger.LogCritical(ex, "Authentication failed.");
            _messageBoxNotifier.ShowAuthenticationError();
            _mainForm.CloseApplication();
        }
        catch (UnauthorizedException ex)
        {
            // No UniConnect access: sign out best-effort, then shut down.
            _logger.LogCritical(ex, "Authorization failed. UniConnect access not enabled.");
            // The sign-out starts before the message box is shown, so it can run in the meantime.
            // The wait afterwards is capped at LogoutShutdownTimeout (5 seconds). WhenAny does not
            // cancel the sign-out, so the application closes after that time even if sign-out is
            // still running.
            var logoutTask = LogoutQuietly();
            _messageBoxNotifier.ShowAuthorizationError();
            await Task.WhenAny(logoutTask, Task.Delay(LogoutShutdownTimeout));
            _mainForm.CloseApplication();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogCritical(ex, "Error while connecting.");
            _messageBoxNotifier.ShowConnectionError();
            _mainForm.CloseApplication();
        }
        catch (HubException ex)
        {
            _logger.LogError(ex, "Error while connecting to CSTA server");
            _messageBoxNotifier.ShowExtensionWarning();
            // Unlike the other failures, this path leaves the application running with the CSTA
            // connection closed.
            await _cstaClient.CloseConnection();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Error while starting application");
            _messageBoxNotifier.ShowStartupError();

            // Clears AutoMonitor in the configuration manager, so an AppState built from it later
            // does not connect automatically.
            _configurationManager.AutoMonitor = false;
            _mainForm.CloseApplication();
        }
    }

    /// <summary>
    /// Catches and logs every exception from Logout, so the task the authorization path waits on
    /// never faults and the shutdown goes ahead.
    /// </summary>
    private async Task LogoutQuietly()
    {
        try
        {
            await _authenticationService.Logout();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sign-out after a failed authorization did not complete.");
        }
    }
}
