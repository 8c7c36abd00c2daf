using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

/// <summary>
/// Maps the shared <c>ShortKey</c> vocabulary onto macOS virtual keycodes, and
/// resolves the user's "Use F1, F2, etc. keys as standard function keys" preference.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacHotkey
{
    /// <summary>
    /// Media-key identifiers reported in system-defined events when the top row acts as media keys.
    /// </summary>
    private const ushort NxKeySoundUp = 0;
    private const ushort NxKeySoundDown = 1;
    private const ushort NxKeyBrightnessUp = 2;
    private const ushort NxKeyMute = 7;
    private const ushort NxKeyPlay = 16;
    private const ushort NxKeyNext = 17;
    private const ushort NxKeyPrevious = 18;

    /// <summary>
    /// Marks an F-key whose media function has no mapped identifier here, or a letter key.
    /// </summary>
    public const int NoSystemKey = -1;

    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string LibSystem = "/usr/lib/libSystem.dylib";

    /// <summary>
    /// Value of the CoreFoundation UTF-8 encoding constant, passed to CFStringCreateWithCString.
    /// </summary>
    private const uint kCFStringEncodingUTF8 = 0x08000100;
    /// <summary>
    /// The CFNumber type for a C int, so the value is read into a 32-bit int.
    /// </summary>
    private const nint kCFNumberIntType = 9;

    // RTLD_DEFAULT is ((void *)-2) on every supported Apple platform.
    private static readonly IntPtr RTLD_DEFAULT = new(-2);

    [DllImport(CoreFoundation)] private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr, uint encoding);
    [DllImport(CoreFoundation)] private static extern nint CFPreferencesCopyAppValue(nint key, nint applicationID);
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool CFPreferencesAppSynchronize(nint applicationID);
    [DllImport(CoreFoundation)] private static extern nuint CFGetTypeID(nint cf);
    [DllImport(CoreFoundation)] private static extern nuint CFBooleanGetTypeID();
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool CFBooleanGetValue(nint boolean);
    [DllImport(CoreFoundation)] private static extern nuint CFNumberGetTypeID();
    [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool CFNumberGetValue(nint number, nint theType, out int value);
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint cf);

    [DllImport(LibSystem)] private static extern nint dlsym(nint handle, [MarshalAs(UnmanagedType.LPStr)] string symbol);

    /// <summary>
    /// Reads <c>com.apple.keyboard.fnState</c> — true when the top row acts as standard F1–F12
    /// keys, false when it acts as media keys.
    /// </summary>
    public static bool StandardFunctionKeys
    {
        get
        {
            var dlsymKey = IntPtr.Zero;
            var value = IntPtr.Zero;
            try
            {
                // A null domain reference selects kCFPreferencesCurrentApplication — unusable from a
                // non-bundled daemon, which owns no application domain — so address the global domain
                // like the `defaults` command line tool and NSUserDefaults do.
                var global = ReadExportedConstant("kCFPreferencesAnyApplication");
                // If the constant cannot be resolved, the media-key layout is assumed.
                if (global == IntPtr.Zero)
                    return false;

                dlsymKey = CFStringCreateWithCString(IntPtr.Zero, "com.apple.keyboard.fnState", kCFStringEncodingUTF8);

                // Synchronising first re-reads the preferences file for the domain rather than
                // trusting whatever this process has cached, so a change made in the Keyboard
                // settings pane is observed without restarting the tray.
                CFPreferencesAppSynchronize(global);
                // The Copy call returns an owned reference, released in finally.
                value = CFPreferencesCopyAppValue(dlsymKey, global);

                return IsTrue(value);
            }
            catch (Exception)
            {
                // Returning false means an F-key label gains the fn prefix.
                return false; // preferences unreadable -> assume the default media-key layout
            }
            finally
            {
                if (value != IntPtr.Zero)
                    CFRelease(value);
                if (dlsymKey != IntPtr.Zero)
                    CFRelease(dlsymKey);
            }
        }
    }

    public sealed record Hotkey(string Token, ushort KeyCode, bool Command, int SystemKey);

    /// <summary>
    /// Resolves ShortKey ("CTRL+D" / "F3") into a macOS keycode plus the modifier to register.
    /// </summary>
    public static Hotkey Map(string shortKey)
    {
        const string ctrlPrefix = "CTRL+";
        // CTRL in the shared vocabulary is registered as Command on macOS, so this flag means
        // Command.
        var command = shortKey.StartsWith(ctrlPrefix, StringComparison.OrdinalIgnoreCase);
        // KeyOf upper-cases the key, so "ctrl+d" and "CTRL+D" both map to "D".
        var key = KeyOf(shortKey);

        return key switch
        {
            // These are the keycodes a STANDARD F1–F12 layout produces. Under the default
            // media-key layout the corresponding key reports as a *system-defined* event
            // rather than a key event, so either way the keycode below is unambiguous.
            "F2" => new Hotkey(shortKey, KeyCode: 120, command, SystemKey: NxKeyBrightnessUp),
            "F3" => new Hotkey(shortKey, KeyCode: 99, command, SystemKey: NoSystemKey),
            "F4" => new Hotkey(shortKey, KeyCode: 118, command, SystemKey: NoSystemKey),
            "F5" => new Hotkey(shortKey, KeyCode: 96, command, SystemKey: NoSystemKey),
            "F6" => new Hotkey(shortKey, KeyCode: 97, command, SystemKey: NoSystemKey),
            "F7" => new Hotkey(shortKey, KeyCode: 98, command, NxKeyPrevious),
            "F8" => new Hotkey(shortKey, KeyCode: 100, command, NxKeyPlay),
            "F9" => new Hotkey(shortKey, KeyCode: 101, command, NxKeyNext),
            "F10" => new Hotkey(shortKey, KeyCode: 109, command, NxKeyMute),
            "F11" => new Hotkey(shortKey, KeyCode: 103, command, NxKeySoundDown),
            "F12" => new Hotkey(shortKey, KeyCode: 111, command, NxKeySoundUp),

            "D" => new Hotkey(shortKey, KeyCode: 2, command, SystemKey: NoSystemKey),
            "R" => new Hotkey(shortKey, KeyCode: 15, command, SystemKey: NoSystemKey),
            "T" => new Hotkey(shortKey, KeyCode: 17, command, SystemKey: NoSystemKey),
            "U" => new Hotkey(shortKey, KeyCode: 32, command, SystemKey: NoSystemKey),

            // Unrecognised key name — fall back to F2, rather than registering an arbitrary
            // keycode that would silently shadow a letter key the user never chose.
            _ => new Hotkey(shortKey, KeyCode: 120, command, SystemKey: NxKeyBrightnessUp)
        };
    }

    /// <summary>
    /// ShortKey with CTRL swapped for CMD, for status/menu text. When the top row acts as media
    /// keys, an F-key is prefixed with fn.
    /// </summary>
    public static string Label(string shortKey)
    {
        // The replace ignores case, so "ctrl+F3" also becomes "CMD+F3".
        var label = shortKey.Replace("CTRL", "CMD", StringComparison.OrdinalIgnoreCase);
        if (!RequiresFn(shortKey))
            return label;

        var key = KeyOf(label);
        // The key is cut from the end by length, so "CMD+F3" becomes "CMD+fn+F3" and "F3" becomes
        // "fn+F3".
        return label[..^key.Length] + "fn+" + key;
    }

    /// <summary>True when the configured key is an F-key and the top row acts as media keys.</summary>
    public static bool RequiresFn(string shortKey)
    {
        var key = KeyOf(shortKey);
        // The digit check keeps letters such as "F" alone from counting as F-keys;
        // StandardFunctionKeys is read only when the key is an F-key.
        return key.Length > 1 && key[0] == 'F' && char.IsAsciiDigit(key[1]) && !StandardFunctionKeys;
    }

    /// <summary>
    /// Resolves a constant exported by a system framework. dlsym(3) yields a pointer TO the
    /// value, so one further dereference is performed.
    /// </summary>
    public static IntPtr ReadExportedConstant(string symbol)
    {
        var address = dlsym(RTLD_DEFAULT, symbol);
        // A zero address means the symbol is not exported; it is returned as zero rather than
        // dereferenced.
        return address == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(address);
    }

    private static string KeyOf(string shortKey)
    {
        // The last plus sign is used, so only the final token counts as the key.
        var separator = shortKey.LastIndexOf('+');
        var key = separator < 0 ? shortKey : shortKey[(separator + 1)..];
        return key.ToUpperInvariant();
    }

    private static bool IsTrue(nint value)
    {
        if (value == IntPtr.Zero)
            return false;

        // The preference may be stored as a boolean or as a 1/0 number — accept either.
        var id = CFGetTypeID(value);
        if (id == CFBooleanGetTypeID())
            return CFBooleanGetValue(value);

        // kCFNumberIntType reads the number as a 32-bit int, so any non-zero value counts as true.
        return id == CFNumberGetTypeID() && CFNumberGetValue(value, kCFNumberIntType, out var number) && number != 0;
    }
}
