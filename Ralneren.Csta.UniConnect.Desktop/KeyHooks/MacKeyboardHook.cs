using MediatR;

using Microsoft.Extensions.Logging;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

// Global click-to-dial hotkey on macOS. CGEventTapCreate is the supported route, and no OS prompt is
// ever shown for it: a tap that fails for lack of Accessibility permission simply can't be created
// (returns NULL). So we always call AXIsProcessTrustedWithOptions(prompt: true) before creating the
// tap, which is what brings up the permission dialog.
//
// When the hotkey fires, the event is consumed, a synthetic Cmd+C is posted so the focused app copies
// its selection, and the pasteboard text is then dispatched.

[SupportedOSPlatform("macos")]
public sealed class MacKeyboardHook(
    ILogger<MacKeyboardHook> logger,
    IConfigurationManager configurationManager,
    ISender sender) : IKeyboardHook
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string ObjC = "/usr/lib/libobjc.dylib";
    private const uint kCGEventKeyDown = 10;
    private const uint kCGEventSystemDefined = 14;
    private const uint kCGEventTapDisabledByTimeout = 0xFFFFFFFE;
    private const uint kCGEventTapDisabledByUserInput = 0xFFFFFFFF;
    private const uint kCGKeyboardEventKeycode = 9;
    private const ulong kCGEventFlagMaskCommand = 1UL << 20;
    private const uint kCGHIDEventTap = 0;
    private const uint kCGSessionEventTap = 1;
    private const uint kCGHeadInsertEventTap = 0;
    private const uint kCGEventTapOptionDefault = 0;
    private const ushort kVK_ANSI_C = 0x08;
    private const int NSEventSubtypeAuxControlButtons = 8;
    private const int NxKeyStateDown = 10;

    private delegate nint CGEventTapCallBack(nint proxy, uint type, nint eventRef, nint userInfo);

    /// <summary>Swapped at runtime via <see cref="RebindHotkey"/>.</summary>
    private volatile MacHotkey.Hotkey _hotkey = MacHotkey.Map("F2");

    private CGEventTapCallBack _callback;
    private nint _tap = nint.Zero;

    [DllImport(CoreGraphics)]
    private static extern nint CGEventTapCreate(uint tap, uint place, uint options, ulong eventsOfInterest, CGEventTapCallBack callback, nint userInfo);

    [DllImport(CoreGraphics)]
    private static extern void CGEventTapEnable(nint tap, [MarshalAs(UnmanagedType.I1)] bool enable);

    [DllImport(CoreGraphics)]
    private static extern long CGEventGetIntegerValueField(nint @event, uint field);

    [DllImport(CoreGraphics)]
    private static extern ulong CGEventGetFlags(nint @event);

    [DllImport(CoreGraphics)]
    private static extern nint CGEventCreateKeyboardEvent(nint source, ushort virtualKey, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    [DllImport(CoreGraphics)]
    private static extern void CGEventSetFlags(nint @event, ulong flags);

    [DllImport(CoreGraphics)]
    private static extern void CGEventPost(uint tap, nint @event);

    [DllImport(CoreFoundation)]
    private static extern nint CFMachPortCreateRunLoopSource(nint allocator, nint port, nint order);

    [DllImport(CoreFoundation)]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopAddSource(nint rl, nint source, nint mode);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopRun();

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint cf);

    [DllImport(CoreFoundation)]
    private static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint numValues, nint keyCallBacks, nint valueCallBacks);

    [DllImport(ApplicationServices)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    [DllImport(ApplicationServices)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrustedWithOptions(nint options);

    [DllImport(ObjC)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(ObjC)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(ObjC)]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(ObjC)]
    private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_nint(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_str(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg1);

    // The tap runs on its own background thread with its own run loop. The callback delegate is kept
    // in a field so it isn't collected while native code still holds it.
    public void HookKeyboard()
    {
        _hotkey = MacHotkey.Map(configurationManager.ShortKey);
        new Thread(Run) { IsBackground = true, Name = "UniConnectKeyboardHook" }.Start();
    }

    /// <summary>
    /// Swaps the armed trigger. The callback reads <see cref="_hotkey"/> per event,
    /// so the new binding takes effect immediately without re-creating the tap.
    /// </summary>
    public void RebindHotkey()
    {
        var hotkey = MacHotkey.Map(configurationManager.ShortKey);
        _hotkey = hotkey;
        logger.LogInformation("Re-armed keyboard hook: {hotkey}", MacHotkey.Label(hotkey.Token));
    }

    private void Run()
    {
        try {
            if (!IsProcessTrustedPrompting())
                logger.LogWarning("Accessibility permission is not granted, so the global click-to-dial hotkey is inactive. A macOS prompt has been shown; grant it under System Settings → Privacy & Security → Accessibility, then restart Uni-Connect.");

            // This is set before the tap is created, so the delegate passed to native code stays
            // reachable for as long as the tap exists.
            _callback = TapCallback;

            // Each bit is set at the position of an event type number, so key-down (10) and
            // system-defined (14) give 0x4400.
            var eventsOfInterest = (1UL << (int)kCGEventKeyDown) | (1UL << (int)kCGEventSystemDefined);
            // A session-level tap placed at the head, with the default option, so the callback can
            // consume the event by returning zero.
            _tap = CGEventTapCreate(kCGSessionEventTap, kCGHeadInsertEventTap, kCGEventTapOptionDefault,
                                    eventsOfInterest, _callback, nint.Zero);
            // A missing permission shows up here as a zero handle, after the prompt above; the
            // thread then ends without a run loop.
            if (_tap == nint.Zero) {
                logger.LogWarning("Could not create the macOS keyboard event tap (Accessibility permission is most likely missing). The click-to-dial hotkey is inactive.");
                return;
            }

            // The run loop source is added to the common modes, so the tap also fires while the
            // run loop is in other modes.
            var runLoopSource = CFMachPortCreateRunLoopSource(nint.Zero, _tap, nint.Zero);
            CFRunLoopAddSource(CFRunLoopGetCurrent(), runLoopSource, GetCommonModes());
            CGEventTapEnable(_tap, true);
            logger.LogInformation("Hooked keyboard: {hotkey}", MacHotkey.Label(_hotkey.Token));

            // Nothing in this class stops this run loop, so the thread and the tap stay alive
            // until the process exits.
            CFRunLoopRun(); // blocks for the lifetime of the app
        } catch (Exception ex) {
            logger.LogError(ex, "macOS keyboard hook terminated.");
        }
    }

    private nint TapCallback(nint proxy, uint type, nint @event, nint userInfo)
    {
        try {
            // The system disables a tap that is too slow or on user input; re-enable it.
            if (type == kCGEventTapDisabledByTimeout || type == kCGEventTapDisabledByUserInput) {
                CGEventTapEnable(_tap, true);
                return @event;
            }

            if (type != kCGEventKeyDown && type != kCGEventSystemDefined)
                return @event;

            var hotkey = _hotkey; // snapshot: RebindHotkey may swap it mid-tap
            // The Command state has to match both ways, so a hotkey without Command won't fire
            // while Command is held.
            var commandFlag = (CGEventGetFlags(@event) & kCGEventFlagMaskCommand) != 0;
            if (commandFlag == hotkey.Command && MatchesKey(type, @event, hotkey)) {
                // Copying must happen off the tap thread so the callback returns quickly.
                // Consume the event so the hotkey itself doesn't reach the focused app.
                new Thread(CopyAndDispatch) { IsBackground = true, Name = "UniConnectHotkeyCopy" }.Start();
                // Returning zero drops the event; every other path, including a thrown exception,
                // passes the event through unchanged.
                return nint.Zero;
            }
        } catch (Exception ex) {
            logger.LogError(ex, "macOS keyboard callback error.");
        }
        return @event;
    }

    /// <summary>
    /// A plain key, F-keys included, arrives as an ordinary key-down and is matched by its
    /// virtual key code. System-defined keys (media, volume, brightness) arrive on their own
    /// event type and are matched via <see cref="ReadSystemKey"/>.
    /// </summary>
    private static bool MatchesKey(uint type, nint @event, MacHotkey.Hotkey hotkey)
    {
        // A system-defined event only matches when the hotkey has a system key; -1 means it has
        // none.
        if (type != kCGEventKeyDown)
            return hotkey.SystemKey != -1 && ReadSystemKey(@event) == hotkey.SystemKey;
        // Only the low 16 bits of the keycode field are compared against the hotkey's key code.
        return (ushort)CGEventGetIntegerValueField(@event, kCGKeyboardEventKeycode) == hotkey.KeyCode;
    }

    /// <summary>
    /// Decodes an aux-control-button NSEvent's data1 field: key state in bits 8–15,
    /// key code in bits 16–31; 10 (NX_KEYDOWN) is the key-down state. Returns -1 otherwise.
    /// </summary>
    private static int ReadSystemKey(nint @event)
    {
        // This code runs on native threads with no autorelease pool, so objects returned by the
        // NSEvent calls would otherwise leak.
        var pool = objc_msgSend(objc_msgSend(objc_getClass("NSAutoreleasePool"), Sel("alloc")), Sel("init"));
        try {
            var nsEvent = objc_msgSend(objc_getClass("NSEvent"), Sel("eventWithCGEvent:"), @event);
            // Only aux-control-button subtypes carry a media key in data1; other system-defined
            // events yield -1.
            if (nsEvent == nint.Zero || (objc_msgSend_nint(nsEvent, Sel("subtype")) & 0xFFFF) != NSEventSubtypeAuxControlButtons)
                return -1;
            var data1 = objc_msgSend_nint(nsEvent, Sel("data1"));
            // For example, if data1 is 0x0010_0A00, the state is 0x0A (down) and the key is 0x10.
            // The same key's key-up state gives -1.
            return ((data1 >> 8) & 0xFF) == NxKeyStateDown ? (int)((data1 >> 16) & 0xFFFF) : -1;
        } finally {
            if (pool != nint.Zero) objc_msgSend(pool, Sel("drain"));
        }
    }

    // Runs on its own thread so the tap callback is never blocked: posts a synthetic Cmd+C,
    // waits briefly for the pasteboard, then dispatches its text.
    private void CopyAndDispatch()
    {
        var pool = nint.Zero;
        try {
            pool = objc_msgSend(objc_msgSend(objc_getClass("NSAutoreleasePool"), Sel("alloc")), Sel("init"));
            SendCommandC();
            // This is a fixed delay with no check that the pasteboard changed; if the app is
            // slower, the older pasteboard contents are read.
            Thread.Sleep(80); // give the focused app a moment to write the pasteboard

            var clipboard = ReadClipboardText();
            logger.LogInformation("Hotkey activated, clipboard: {data}", clipboard);

            // The text is sent even when it is empty, since an empty pasteboard gives an empty
            // string and not a skip. This thread waits for the dial, so a failure reaches the catch.
            sender.Send(new HookActivatedEvent(clipboard)).GetAwaiter().GetResult();
        } catch (Exception ex) {
            logger.LogError(ex, "macOS hotkey copy/dispatch failed.");
        } finally {
            if (pool != nint.Zero) objc_msgSend(pool, Sel("drain"));
        }
    }

    private static void SendCommandC()
    {
        var down = CGEventCreateKeyboardEvent(nint.Zero, kVK_ANSI_C, true);
        // The flags are set to Command alone, which replaces any modifiers of the physically held
        // hotkey.
        CGEventSetFlags(down, kCGEventFlagMaskCommand);
        // Posting at the HID level lets the synthetic Cmd+C reach the focused app like typed
        // input.
        CGEventPost(kCGHIDEventTap, down);
        // Each created event is released right after posting, since this method owns both of them.
        CFRelease(down);

        var up = CGEventCreateKeyboardEvent(nint.Zero, kVK_ANSI_C, false);
        CGEventSetFlags(up, kCGEventFlagMaskCommand);
        CGEventPost(kCGHIDEventTap, up);
        CFRelease(up);
    }

    private static string ReadClipboardText()
    {
        var pasteboard = objc_msgSend(objc_getClass("NSPasteboard"), Sel("generalPasteboard"));
        if (pasteboard == nint.Zero) return string.Empty;

        // Asks for the UTF-8 plain-text pasteboard type; any other content reads as empty.
        var nsType = objc_msgSend_str(objc_getClass("NSString"), Sel("stringWithUTF8String:"), "public.utf8-plain-text");
        var nsString = objc_msgSend(pasteboard, Sel("stringForType:"), nsType);
        if (nsString == nint.Zero) return string.Empty;

        // The UTF-8 buffer belongs to the autoreleased string, so it is copied here while the
        // caller's pool is still alive.
        return Marshal.PtrToStringUTF8(objc_msgSend(nsString, Sel("UTF8String"))) ?? string.Empty;
    }

    private static nint GetCommonModes() => MacHotkey.ReadExportedConstant("kCFRunLoopCommonModes");

    private static bool IsProcessTrustedPrompting()
    {
        var promptKey = MacHotkey.ReadExportedConstant("kAXTrustedCheckOptionPrompt");
        var trueValue = MacHotkey.ReadExportedConstant("kCFBooleanTrue");
        // If either exported constant can't be read, the trust check falls back to the variant
        // that shows no prompt.
        if (promptKey == nint.Zero || trueValue == nint.Zero)
            return AXIsProcessTrusted();

        // With null key and value callbacks, the dictionary neither retains nor releases the two
        // constants.
        var options = CFDictionaryCreate(nint.Zero, [promptKey], [trueValue], 1, nint.Zero, nint.Zero);
        try {
            return AXIsProcessTrustedWithOptions(options);
        } finally {
            if (options != nint.Zero) CFRelease(options);
        }
    }

    private static nint Sel(string name) => sel_registerName(name);
}
