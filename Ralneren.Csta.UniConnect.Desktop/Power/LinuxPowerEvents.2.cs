/*
 * Turns systemd-logind's PrepareForSleep signal on the D-Bus system bus into Suspending and
 * Resumed events. Start launches a dedicated thread that blocks on RunAsync. RunAsync connects to
 * the bus, registers a match rule with ReadPrepareForSleep as the body decoder, and then waits
 * forever. A missing bus address, or a failure to connect or subscribe, logs a warning and
 * returns, so neither event is ever raised.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.Power;

/// <summary>
/// Linux wake-from-sleep detector backed by systemd-logind's D-Bus
/// <c>PrepareForSleep</c> signal (<c>org.freedesktop.login1.Manager</c>).
/// systemd-logind publishes that signal on both suspend and hibernate.
///
/// Uses one system bus connection (tmds-dbus <c>Tmds.DBus.Protocol</c>).
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxPowerEvents : IPowerEvents
{
    private const string LoginService = "org.freedesktop.login1";
    private const string LoginPath = "/org/freedesktop/login1";
    private const string ManagerInterface = "org.freedesktop.login1.Manager";
    private const string PrepareForSleepMember = "PrepareForSleep";

    private readonly ILogger<LinuxPowerEvents> _logger;
    /// <summary>
    /// Assigned only inside RunAsync; both stay null if the bus is missing or the connect fails.
    /// </summary>
    private Connection? _connection;
    private IDisposable? _sleepSubscription;

    public event EventHandler? Suspending;
    public event EventHandler? Resumed;

    public LinuxPowerEvents(ILogger<LinuxPowerEvents> logger)
    {
        _logger = logger;
    }

    public void Start()
    {
        // The listener never returns, so keep it off the caller's thread.
        new Thread(() =>
        {
            try
            {
                // Blocking on GetResult rethrows any exception RunAsync lets escape, so the catch
                // below can log it.
                RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Linux power-events listener terminated.");
            }
        })
        {
            // A background thread does not keep the process alive, which matters because this
            // thread never finishes on the success path.
            IsBackground = true,
            Name = "UniConnectPowerEvents"
        }.Start();
    }

    private async Task RunAsync()
    {
        // No system bus means e.g. dev/container runs — not a failure.
        string busAddress = Address.System;
        // An empty address is treated like an absent bus: the method returns early and the events
        // stay silent.
        if (string.IsNullOrEmpty(busAddress))
        {
            _logger.LogWarning("No D-Bus system bus available (DBUS_SYSTEM_BUS_ADDRESS unset and no default socket); resume-from-sleep reconnect is inactive on this session.");
            return;
        }

        try
        {
            _connection = new Connection(busAddress);
            await _connection.ConnectAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not connect to the D-Bus system bus; resume-from-sleep reconnect is inactive.");
            return;
        }

        // Filtering on sender, path, interface and member together means only logind's own Manager
        // signal reaches the reader and handler.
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
            // For each matching message, ReadPrepareForSleep produces the bool. The handler then
            // gets either that value or the exception raised while reading it, never both.
            _sleepSubscription = await _connection.AddMatchAsync<bool>(
                rule,
                ReadPrepareForSleep,
                (ex, start, _, _) =>
                {
                    if (ex is not null)
                    {
                        _logger.LogWarning(ex, "Error handling logind PrepareForSleep signal.");
                        return;
                    }

                    // logind emits true just before sleeping and false after waking, so one
                    // suspend cycle raises Suspending and then Resumed.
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
                },
                null,
                null,
                null,
                ObserverFlags.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not subscribe to logind PrepareForSleep; resume-from-sleep reconnect is inactive. Is systemd-logind available on this system?");
            return;
        }

        _logger.LogInformation("Listening for Linux wake-from-sleep events (logind PrepareForSleep).");

        // The subscription callback runs on the connection's receive loop; keep
        // the listener alive indefinitely.
        await Task.Delay(Timeout.Infinite);
    }

    private static bool ReadPrepareForSleep(Message message, object? state)
    {
        // The PrepareForSleep body carries a single boolean argument, so reading one bool consumes
        // it.
        return message.GetBodyReader().ReadBool();
    }
}
