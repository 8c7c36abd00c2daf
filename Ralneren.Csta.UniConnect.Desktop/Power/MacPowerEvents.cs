/*
 * Turns macOS IOKit system power notifications into Suspending and Resumed events. Start creates a
 * background thread that registers with IORegisterForSystemPower and adds the notification port's
 * run-loop source to that thread's own run loop. The thread then blocks in CFRunLoopRun, and IOKit
 * calls OnPowerMessage there for each power message. Sleep requests are acknowledged with
 * IOAllowPowerChange on the root port kept from registration. If registration fails, or an
 * exception ends the thread, only a log entry is written and no events are raised after that.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.Power;

[SupportedOSPlatform("macos")]
public sealed class MacPowerEvents : IPowerEvents
{
    public event EventHandler? Suspending;
    public event EventHandler? Resumed;

    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string LibSystem = "/usr/lib/libSystem.dylib";
    /// <summary>
    /// In dlsym this handle means a search across all images already loaded into the process.
    /// </summary>
    private static readonly IntPtr RTLD_DEFAULT = new(-2);
    private const uint kIOMessageCanSystemSleep = 0xE000_0270;
    private const uint kIOMessageSystemWillSleep = 0xE000_0280;
    private const uint kIOMessageSystemHasPoweredOn = 0xE000_0300;

    private delegate void IOServiceInterestCallback(IntPtr refcon, uint service, uint messageType, IntPtr messageArgument);

    private readonly ILogger<MacPowerEvents> _logger;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector does not reclaim it while native
    /// code still holds the function pointer made from it.
    /// </summary>
    private IOServiceInterestCallback? _callback;
    /// <summary>
    /// This is written once in Run before the run loop starts, and it is read by the callback when
    /// acknowledging sleep.
    /// </summary>
    private uint _rootPort;

    [DllImport(IOKit, EntryPoint = "IORegisterForSystemPower")]
    private static extern uint IORegisterForSystemPower(IntPtr refcon, out IntPtr thePortRef, IOServiceInterestCallback callback, out IntPtr notifier);

    [DllImport(IOKit, EntryPoint = "IONotificationPortGetRunLoopSource")]
    private static extern IntPtr IONotificationPortGetRunLoopSource(IntPtr notify);

    [DllImport(IOKit, EntryPoint = "IOAllowPowerChange")]
    private static extern void IOAllowPowerChange(uint kernPort, IntPtr notificationID);

    [DllImport(CoreFoundation, EntryPoint = "CFRunLoopGetCurrent")]
    private static extern IntPtr CFRunLoopGetCurrent();

    [DllImport(CoreFoundation, EntryPoint = "CFRunLoopAddSource")]
    private static extern void CFRunLoopAddSource(IntPtr rl, IntPtr source, IntPtr mode);

    [DllImport(CoreFoundation, EntryPoint = "CFRunLoopRun")]
    private static extern void CFRunLoopRun();

    [DllImport(LibSystem, EntryPoint = "dlsym")]
    private static extern IntPtr dlsym(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string symbol);

    public MacPowerEvents(ILogger<MacPowerEvents> logger) => _logger = logger;

    public void Start()
    {
        new Thread(Run) { IsBackground = true, Name = "UniConnectPowerEvents" }.Start();
    }

    private void Run()
    {
        try
        {
            _callback = OnPowerMessage;
            _rootPort = IORegisterForSystemPower(IntPtr.Zero, out var portRef, _callback, out _);
            if (_rootPort == 0 || portRef == IntPtr.Zero)
            {
                _logger.LogWarning("Could not register for macOS power notifications; resume-reconnect is inactive.");
                return;
            }

            var source = IONotificationPortGetRunLoopSource(portRef);
            // The source must be added to this thread's run loop, because CFRunLoopRun below only
            // serves the loop of the thread that calls it.
            CFRunLoopAddSource(CFRunLoopGetCurrent(), source, GetCommonModes());
            _logger.LogInformation("Listening for macOS wake-from-sleep power events.");
            // This blocks until the run loop stops, so the thread stays alive to receive
            // callbacks.
            CFRunLoopRun();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "macOS power-events listener terminated.");
        }
    }

    private void OnPowerMessage(IntPtr refcon, uint service, uint messageType, IntPtr messageArgument)
    {
        try
        {
            switch (messageType)
            {
                case kIOMessageCanSystemSleep:
                    // A query about whether the system may sleep is simply approved.
                    IOAllowPowerChange(_rootPort, messageArgument);
                    break;
                case kIOMessageSystemWillSleep:
                    // Handlers run before the acknowledgement, so they get to act before sleep is
                    // allowed to go ahead.
                    Suspending?.Invoke(this, EventArgs.Empty);
                    IOAllowPowerChange(_rootPort, messageArgument);
                    break;
                case kIOMessageSystemHasPoweredOn:
                    _logger.LogInformation("macOS resumed from sleep.");
                    Resumed?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here so none of them reach the native caller.
            _logger.LogError(ex, "Error handling macOS power message {Message}.", messageType);
        }
    }

    private static IntPtr GetCommonModes()
    {
        // kCFRunLoopCommonModes is an exported variable, not a function, so dlsym returns its
        // address and the read below fetches the CFString reference stored there. If the lookup
        // fails, zero is returned.
        var symbol = dlsym(RTLD_DEFAULT, "kCFRunLoopCommonModes");
        return symbol != IntPtr.Zero ? Marshal.ReadIntPtr(symbol) : IntPtr.Zero;
    }
}
