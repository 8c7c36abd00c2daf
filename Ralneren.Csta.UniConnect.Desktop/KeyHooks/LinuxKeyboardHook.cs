/*
 * Installs a global X11 hotkey that, when pressed, reads the currently highlighted text (the
 * PRIMARY selection) and publishes it as a HookActivatedEvent through MediatR. HookKeyboard starts
 * a background thread that opens the display, installs the key grabs and then polls the event
 * queue; every Xlib call runs on that thread. RebindHotkey only raises a flag, and the loop
 * re-reads ShortKey and regrabs on its next pass. A KeyPress on the grabbed keycode asks the
 * selection owner to convert the selection into a property on a private window, and the later
 * SelectionNotify reads that property back as UTF-8.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using MediatR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

/// <summary>
/// Global click-to-dial hotkey for Linux/X11 (and XWayland). Pure Wayland does not permit
/// applications to grab or read the primary selection, so on a Wayland-only session the hook
/// simply stays inactive and the users manual number capture is the supported path.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxKeyboardHook : IKeyboardHook
{
    /// <summary>
    /// Loaded by soname, so only the libX11 runtime package is required, not the development
    /// symlink.
    /// </summary>
    private const string X11 = "libX11.so.6";

    private const int KeyPress = 2;
    private const int SelectionNotify = 31;
    private const long KeyPressMask = 1L << 0;
    private const int GrabModeAsync = 1;
    private const uint ControlMask = 1u << 2;
    private const uint LockMask = 1u << 1;  // CapsLock
    private const uint Mod2Mask = 1u << 4;  // NumLock (mod2)
    private const nuint XA_PRIMARY = 1;
    private const int Success = 0;
    private const int QueuePollIntervalMs = 50;

    // Every grab is installed once per lock-key combination so the hotkey still fires while
    // CapsLock/NumLock are engaged rather than silently stopping.
    private static readonly uint[] LockMasks = { 0u, LockMask, Mod2Mask, LockMask | Mod2Mask };

    /// <summary>
    /// Matches Xlib's handler signature, so OnXError can be passed to XSetErrorHandler.
    /// </summary>
    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    /// <summary>
    /// Field order and widths must mirror Xlib's XKeyEvent exactly; nuint stands in for C unsigned
    /// long (XID, Time, serial) so offsets are right on 64-bit. The struct is only read from the
    /// event buffer after its type is checked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XKeyEvent
    {
        public int type;
        public nuint serial;
        public int send_event;
        public IntPtr display;
        public nuint window;
        public nuint root;
        public nuint subwindow;
        public nuint time;
        public int x, y, x_root, y_root;
        public uint state;
        public uint keycode;
        public int same_screen;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XSelectionEvent
    {
        public int type;
        public nuint serial;
        public int send_event;
        public IntPtr display;
        public nuint requestor;
        public nuint selection;
        public nuint target;
        public nuint property;
        public nuint time;
    }

    private readonly ILogger<LinuxKeyboardHook> _logger;
    private readonly IConfigurationManager _configurationManager;
    private readonly ISender _sender;

    /// <summary>
    /// Opened and used only on the hook thread; no other thread touches it.
    /// </summary>
    private IntPtr _display;
    private nuint _root;
    /// <summary>
    /// Unmapped 1x1 window that exists only to receive the converted selection as a property.
    /// </summary>
    private nuint _requestor;
    private nuint _utf8Atom;
    private nuint _propertyAtom;
    private XErrorHandler? _errorHandler; // held so it is not collected while X11 may still call back
    /// <summary>
    /// Zero means no grab is installed, which Ungrab relies on to skip work.
    /// </summary>
    private byte _keycode;
    private uint _grabbedModifiers;
    /// <summary>
    /// 0/1 flag written from any thread and cleared by the event loop.
    /// </summary>
    private int _rebindRequested;

    public LinuxKeyboardHook(
        ILogger<LinuxKeyboardHook> logger,
        IConfigurationManager configurationManager,
        ISender sender)
    {
        _logger = logger;
        _configurationManager = configurationManager;
        _sender = sender;
    }

    public void HookKeyboard()
    {
        // XNextEvent blocks indefinitely, so the event loop gets its own thread.
        var thread = new Thread(Run) { IsBackground = true, Name = "UniConnectKeyboardHook" };
        thread.Start();
    }

    public void RebindHotkey()
    {
        // The new binding takes effect within about one poll interval, on the hook thread.
        Interlocked.Exchange(ref _rebindRequested, 1);
    }

    private void Run()
    {
        // A null name makes Xlib use the DISPLAY environment variable.
        _display = XOpenDisplay(IntPtr.Zero);
        if (_display == IntPtr.Zero)
        {
            // No X server reachable — on Wayland the hotkey stays inactive by design.
            _logger.LogWarning("Could not open an X11 display (DISPLAY='{display}'). " +
                               "The click-to-dial hotkey is inactive — global hotkeys require X11/XWayland; " +
                               "pure Wayland is not supported.", Environment.GetEnvironmentVariable("DISPLAY"));
            return;
        }

        // Stored in a field before being handed to native code, so the delegate stays reachable.
        _errorHandler = OnXError;
        XSetErrorHandler(_errorHandler);

        _root = XDefaultRootWindow(_display);
        // onlyIfExists 0 creates either atom if the server does not know it yet.
        _utf8Atom = XInternAtom(_display, "UTF8_STRING", onlyIfExists: 0);
        _propertyAtom = XInternAtom(_display, "UNICONNECT_CLIP", onlyIfExists: 0);

        _requestor = XCreateSimpleWindow(_display, _root, 0, 0, 1, 1, 0, 0, 0);
        XSelectInput(_display, _root, (IntPtr)KeyPressMask);

        ApplyBinding();
        EventLoop();
    }

    /// <summary>
    /// Resolves ShortKey ("CTRL+D" / "F3") into an X keycode + modifier set and (re)installs the
    /// grab.
    /// </summary>
    private void ApplyBinding()
    {
        var (keysym, control) = MapHotkey(_configurationManager.ShortKey);
        var keycode = XKeysymToKeycode(_display, XStringToKeysym(keysym));
        // Zero means the keysym is not on the current keyboard; any existing grab is left in
        // place.
        if (keycode == 0)
        {
            _logger.LogError("Could not map hotkey '{hotkey}' (keysym '{keysym}') to an X keycode.",
                             _configurationManager.ShortKey, keysym);
            return;
        }

        var modifiers = control ? ControlMask : 0u;
        // Rebinding to the same key and modifiers keeps the existing grabs instead of releasing
        // them.
        if (keycode == _keycode && modifiers == _grabbedModifiers)
            return;

        Ungrab();
        // Four grabs per binding; for Ctrl+D the masks are 4, 6, 20 and 22 (Control alone, plus
        // CapsLock, plus NumLock, plus both).
        foreach (var lockMask in LockMasks)
            XGrabKey(_display, keycode, modifiers | lockMask, _root, 0, GrabModeAsync, GrabModeAsync);

        _keycode = keycode;
        _grabbedModifiers = modifiers;
        // Grab failures such as BadAccess arrive asynchronously and are reported through OnXError,
        // not through XGrabKey's return value.
        XFlush(_display);

        _logger.LogInformation("Hooked keyboard: {hotkey}", (control ? "Ctrl + " : string.Empty) + keysym);
    }

    private void Ungrab()
    {
        if (_keycode == 0)
            return;

        foreach (var lockMask in LockMasks)
            XUngrabKey(_display, _keycode, _grabbedModifiers | lockMask, _root);

        _keycode = 0;
        _grabbedModifiers = 0;
    }

    private void EventLoop()
    {
        // One buffer is reused for every event; each event is fully handled by Dispatch before the
        // next XNextEvent overwrites it.
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            while (true)
            {
                // XNextEvent is only called when XPending reports queued events, so it never
                // blocks and the rebind flag is still checked.
                while (XPending(_display) > 0)
                {
                    XNextEvent(_display, buffer);
                    Dispatch(buffer);
                }

                // Exchange reads and clears in one step; a request arriving during ApplyBinding
                // sets the flag again and is handled on the next pass.
                if (Interlocked.Exchange(ref _rebindRequested, 0) == 1)
                    ApplyBinding();

                Thread.Sleep(QueuePollIntervalMs);
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop for good; nothing restarts it.
            _logger.LogError(ex, "X11 keyboard event loop terminated.");
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void Dispatch(IntPtr eventBuffer)
    {
        // Every XEvent begins with an int type, so the type can be read before choosing which
        // struct to marshal.
        var type = Marshal.ReadInt32(eventBuffer);

        if (type == KeyPress)
        {
            var key = Marshal.PtrToStructure<XKeyEvent>(eventBuffer);
            // Only the keycode is compared; the modifier state is not examined here.
            if (key.keycode != _keycode)
                return;

            // The active selection holds whatever was last highlighted — the number is converted
            // into _requestor/_propertyAtom and read back on the resulting SelectionNotify.
            XConvertSelection(_display, XA_PRIMARY, _utf8Atom, _propertyAtom, _requestor, key.time);
            XFlush(_display);
        }
        else if (type == SelectionNotify)
        {
            var selection = Marshal.PtrToStructure<XSelectionEvent>(eventBuffer);
            // A SelectionNotify with property 0 (no selection, or the owner refused) still raises
            // the event, with an empty string.
            var data = ReadSelectionText(selection.property);

            _logger.LogInformation("Hotkey activated, selection: {data}", data);
            _sender.Send(new HookActivatedEvent(data));
        }
    }

    private string ReadSelectionText(nuint property)
    {
        if (property == 0)
            return string.Empty;

        // long_length is counted in 32-bit units, so at most 256 KiB is read and anything beyond
        // is ignored; delete 0 leaves the property on the window.
        var status = XGetWindowProperty(
            _display, _requestor, property,
            long_offset: 0, long_length: 64 * 1024, delete: 0,
            reqType: _utf8Atom,
            out _, out _, out var nitems, out _, out var data);

        if (status != Success || data == IntPtr.Zero)
            return string.Empty;

        try
        {
            // UTF8_STRING data is 8-bit, so nitems is a byte count here.
            var length = (int)nitems;
            if (length <= 0)
                return string.Empty;

            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            // Runs only when Xlib returned a buffer, since earlier exits return before the try
            // block.
            XFree(data);
        }
    }

    /// <summary>
    /// Returning instead of using Xlib's default handler keeps the process alive; every protocol
    /// error on this connection logs this same message.
    /// </summary>
    private int OnXError(IntPtr display, IntPtr errorEvent)
    {
        _logger.LogWarning("X11 protocol error while installing the keyboard hook " +
                           "(hotkey may be in use by the window manager).");
        return Success;
    }

    // Plain keysym names resolve straight through XStringToKeysym ("F2","F3",…,"d","r","t","u").
    // Any unrecognised key name falls back to F2.
    private static (string Keysym, bool Control) MapHotkey(string shortKey)
    {
        const string ctrlPrefix = "CTRL+";
        var control = shortKey.StartsWith(ctrlPrefix, StringComparison.OrdinalIgnoreCase);
        // "ctrl+t" gives token "t" and control true; "F3" is used unchanged with control false.
        var token = control ? shortKey[ctrlPrefix.Length..] : shortKey;

        // Letters map to lowercase names because X keysym names for letter keys are lowercase.
        var keysym = token.ToUpperInvariant() switch
        {
            "F2" => "F2",
            "F3" => "F3",
            "F4" => "F4",
            "F5" => "F5",
            "F6" => "F6",
            "F7" => "F7",
            "F8" => "F8",
            "F9" => "F9",
            "F10" => "F10",
            "F11" => "F11",
            "F12" => "F12",
            "D" => "d",
            "R" => "r",
            "T" => "t",
            "U" => "u",
            _ => "F2"
        };

        return (keysym, control);
    }

    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr displayName);
    [DllImport(X11)] private static extern nuint XDefaultRootWindow(IntPtr display);
    [DllImport(X11)] private static extern nuint XStringToKeysym(string str);
    [DllImport(X11)] private static extern byte XKeysymToKeycode(IntPtr display, nuint keysym);
    [DllImport(X11)] private static extern nuint XInternAtom(IntPtr display, string atomName, int onlyIfExists);
    /// <summary>
    /// Parent is the root window; the window is never mapped, so it stays invisible.
    /// </summary>
    [DllImport(X11)] private static extern nuint XCreateSimpleWindow(
        IntPtr display, nuint parent, int x, int y, uint width, uint height,
        uint borderWidth, nuint border, nuint background);
    [DllImport(X11)] private static extern int XGrabKey(
        IntPtr display, int keycode, uint modifiers, nuint grabWindow,
        int owner_events, int pointerMode, int keyboardMode);
    [DllImport(X11)] private static extern int XUngrabKey(IntPtr display, int keycode, uint modifiers, nuint grabWindow);
    [DllImport(X11)] private static extern int XSelectInput(IntPtr display, nuint window, IntPtr eventMask);
    [DllImport(X11)] private static extern int XNextEvent(IntPtr display, IntPtr eventReturn);
    [DllImport(X11)] private static extern int XPending(IntPtr display);
    [DllImport(X11)] private static extern int XConvertSelection(
        IntPtr display, nuint selection, nuint target, nuint property, nuint requestor, nuint time);
    /// <summary>
    /// C long parameters are declared as IntPtr so they have the platform's long width.
    /// </summary>
    [DllImport(X11)] private static extern int XGetWindowProperty(
        IntPtr display, nuint window, nuint property,
        IntPtr long_offset, IntPtr long_length, int delete, nuint reqType,
        out nuint actualType, out int actualFormat, out nuint nitems, out nuint bytesAfter, out IntPtr prop);
    [DllImport(X11)] private static extern int XFlush(IntPtr display);
    [DllImport(X11)] private static extern int XFree(IntPtr data);
    /// <summary>
    /// The previous handler that Xlib returns is discarded.
    /// </summary>
    [DllImport(X11)] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);
}
