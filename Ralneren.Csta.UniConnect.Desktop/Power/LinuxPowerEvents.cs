/*
 * Turns the login manager's PrepareForSleep signal on the system D-Bus into Suspending and Resumed
 * events. Start launches a background thread that runs RunAsync to completion. RunAsync connects
 * to the bus, subscribes to the signal with a match rule, then waits forever so the connection and
 * subscription stay referenced. Each signal body is read as one bool by ReadPrepareForSleep and
 * routed by OnPrepareForSleep: true raises Suspending and false raises Resumed. If any setup step
 * fails, it logs a warning and ends the thread, and neither event is ever raised.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Ralneren.Csta.UniConnect.DomainServices.Integration;


namespace Ralneren.Csta.UniConnect.Desktop.Power
{
    /// <summary>
    /// Linux <c>IPowerEvents</c> implementation: subscribes to the system D-Bus
    /// <c>org.freedesktop.login1.Manager.PrepareForSleep</c> signal —
    /// <c>true</c> right before the system sleeps, <c>false</c> right after it resumes.
    /// Linux-only by design (the class is guarded with <c>[SupportedOSPlatform("linux")]</c>);
    /// it only listens when a D-Bus system bus is available.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public sealed class LinuxPowerEvents : IPowerEvents
    {
        /// <summary>
        /// These four values fill the match rule, so only this one signal from this one sender,
        /// path and interface is delivered.
        /// </summary>
        private const string LoginService = "org.freedesktop.login1";
        private const string LoginPath = "/org/freedesktop/login1";
        private const string ManagerInterface = "org.freedesktop.login1.Manager";
        private const string PrepareForSleepMember = "PrepareForSleep";

        private readonly ILogger<LinuxPowerEvents> _logger;
        /// <summary>
        /// Kept in a field for the life of the listener.
        /// </summary>
        private Connection _connection;
        private System.IDisposable _sleepSubscription;

        public event EventHandler Suspending;
        public event EventHandler Resumed;

        public LinuxPowerEvents(ILogger<LinuxPowerEvents> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Connects the system bus and subscribes once. A missing bus or logind fails soft
        /// (warning logged); the application then simply runs without sleep/wake events. The
        /// listener lives on its own background thread.
        /// </summary>
        public void Start()
        {
            // A dedicated thread blocks on RunAsync, so listening never holds up the caller of
            // Start.
            var thread = new Thread(() =>
            {
                try
                {
                    // Blocks until RunAsync returns; that happens only when setup fails, because
                    // otherwise it ends in an infinite wait.
                    RunAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Linux power-events listener terminated.");
                }
            })
            {
                // A background thread does not keep the process alive once the application shuts
                // down.
                IsBackground = true,
                Name = "UniConnectPowerEvents"
            };
            thread.Start();
        }

        private async Task RunAsync()
        {
            // Empty or null when no system bus address is known, and the listener then gives up at
            // once.
            var address = Address.System;
            if (string.IsNullOrEmpty(address))
            {
                _logger.LogWarning("No D-Bus system bus available (DBUS_SYSTEM_BUS_ADDRESS unset and no default socket); resume-from-sleep reconnect is inactive on this session.");
                return;
            }

            try
            {
                _connection = new Connection(address);
                // The catch turns a refused or missing bus into a warning, and the thread ends.
                await _connection.ConnectAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not connect to the D-Bus system bus; resume-from-sleep reconnect is inactive.");
                return;
            }

            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = LoginService,
                Path = LoginPath,
                Interface = ManagerInterface,
                Member = PrepareForSleepMember
            };

            try
            {
                // The reader decodes each matching message and the handler receives the decoded
                // bool, or an exception, together with the two state objects, here null.
                _sleepSubscription = await _connection
                    .AddMatchAsync<bool>(rule, ReadPrepareForSleep, OnPrepareForSleep, null, null, null, ObserverFlags.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not subscribe to logind PrepareForSleep; resume-from-sleep reconnect is inactive. Is systemd-logind available on this system?");
                return;
            }

            _logger.LogInformation("Listening for Linux wake-from-sleep events (logind PrepareForSleep).");

            // Keep the listener alive for the lifetime of the process.
            await Task.Delay(Timeout.Infinite);
        }

        // PrepareForSleep = true before the system goes to sleep, false right after wake.
        private static bool ReadPrepareForSleep(Message message, object state) =>
            message.GetBodyReader().ReadBool();

        /// <summary>
        /// A non-null exception is logged and that signal is skipped; later signals are still
        /// handled.
        /// </summary>
        private void OnPrepareForSleep(Exception exception, bool start, object readerState, object handlerState)
        {
            if (exception is not null)
            {
                _logger.LogWarning(exception, "Error handling logind PrepareForSleep signal.");
                return;
            }

            // true means the system is about to sleep, and false means it has just woken.
            if (start)
            {
                _logger.LogInformation("System suspending (logind PrepareForSleep=true).");
                Suspending?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _logger.LogInformation("System resumed from sleep (logind PrepareForSleep=false).");
                Resumed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
