/*
 * Logs the user back in after the login session runs out, then restores the CSTA hub connection
 * and device monitoring. A static one-slot semaphore lets only one relogin run at a time across
 * all handler instances, and requests that arrive while one runs return at once instead of
 * waiting. After login, the hub is reconnected only if it is not already online and the phone
 * number is valid, and monitoring starts only when that connect succeeds. Failures are sorted by
 * exception type: refused authorization closes the app, hub errors drop the connection with a
 * warning, and anything else shows a relogin error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR;
using Ralneren.Csta.UniConnect.DomainServices.Integration;
using Ralneren.Csta.UniConnect.Domain;
using Ralneren.Csta.UniConnect.Domain.Exceptions;

namespace Ralneren.Csta.UniConnect.DomainServices.Handlers
{
    public sealed class ReloginRequestedEventHandler : IRequestHandler<ReloginRequestedEvent>
    {
        /// <summary>
        /// Caps how long shutdown waits for sign-out after an authorization failure; the app closes
        /// even if logout is still running.
        /// </summary>
        private static readonly TimeSpan LogoutShutdownTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Static, so it is shared by every handler instance; an initial and maximum count of 1
        /// allows a single holder.
        /// </summary>
        private static readonly SemaphoreSlim ReloginLock = new(1, 1);

        private readonly ILogger<ReloginRequestedEventHandler> _logger;
        private readonly IAuthenticationService _authenticationService;
        private readonly ICstaClient _cstaClient;
        private readonly IAppState _appState;
        private readonly IMessageBoxNotifier _messageBoxNotifier;
        private readonly IMainForm _mainForm;

        public ReloginRequestedEventHandler(
            ILogger<ReloginRequestedEventHandler> logger,
            IAuthenticationService authenticationService,
            ICstaClient cstaClient,
            IAppState appState,
            IMessageBoxNotifier messageBoxNotifier,
            IMainForm mainForm)
        {
            _logger = logger;
            _authenticationService = authenticationService;
            _cstaClient = cstaClient;
            _appState = appState;
            _messageBoxNotifier = messageBoxNotifier;
            _mainForm = mainForm;
        }

        public async Task Handle(ReloginRequestedEvent request, CancellationToken cancellationToken)
        {
            // A zero timeout makes this a try-acquire: if another relogin holds the lock, this
            // request is dropped rather than queued as a second login.
            if (!await ReloginLock.WaitAsync(0, cancellationToken))
            {
                return;
            }

            try
            {
                // Checked inside the lock, so a request that arrives just after a finished relogin
                // does nothing once the session is valid again.
                if (_authenticationService.IsSessionExpired)
                {
                    await Relogin();
                }
            }
            finally
            {
                // Reached only after a successful acquire, because the early return above skips
                // the try block, so the count never goes above one.
                ReloginLock.Release();
            }
        }

        private async Task Relogin()
        {
            try
            {
                await _authenticationService.Login();
                _logger.LogInformation("Logged in again after the login session expired.");

                // One flag serves first as "should connect" and then as "did connect". For
                // example, an already Monitoring state gives false, so both connect and monitor are
                // skipped.
                bool hubConnected = _appState.ConnectionState != ConnectionStatus.Monitoring
                                    && _appState.IsPhoneNumberValid();

                if (hubConnected)
                {
                    hubConnected = await _cstaClient.ConnectWithRetry();
                }

                if (hubConnected)
                {
                    await _cstaClient.MonitorDevice();
                }
            }
            catch (UnauthorizedException uex)
            {
                _logger.LogCritical(uex, "Authorization failed. UniConnect access not enabled.");
                // No access for this user: end the session and close the app.
                Task logout = LogoutQuietly();
                _messageBoxNotifier.ShowAuthorizationError();
                // WhenAny finishes with whichever task completes first, so a hung logout delays
                // the close by at most LogoutShutdownTimeout.
                await Task.WhenAny(logout, Task.Delay(LogoutShutdownTimeout));
                _mainForm.CloseApplication();
            }
            catch (HubException ex)
            {
                _logger.LogError(ex, "Error while connecting to CSTA server");
                _messageBoxNotifier.ShowExtensionWarning();
                // Runs after the warning. An exception thrown here is not handled by the sibling
                // catch blocks and leaves Relogin, though the finally in Handle still releases the
                // lock.
                await _cstaClient.CloseConnection();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login after an expired login session failed.");
                _messageBoxNotifier.ShowReloginError();
            }
        }

        /// <summary>
        /// Wraps logout so that a failure is only logged as a warning and cannot break the shutdown
        /// path.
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
}
