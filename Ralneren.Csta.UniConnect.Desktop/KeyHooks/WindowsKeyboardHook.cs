using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MediatR;
using Microsoft.Extensions.Logging;
using Ralneren.Csta.UniConnect.DomainServices.Configuration;
using Ralneren.Csta.UniConnect.DomainServices.Handlers;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

/// <summary>
/// Global click-to-dial hotkey for Windows. The hotkey is registered with RegisterHotKey on a
/// thread of its own; when it fires, a synthetic Ctrl+C makes the focused application copy its
/// selection, and the clipboard text is dispatched.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsKeyboardHook(
    ILogger<WindowsKeyboardHook> logger,
    IConfigurationManager configurationManager,
    ISender sender) : IKeyboardHook
{
    private const int HotkeyId = 1;
    private const uint WmHotkey = 0x0312;
    private const uint WmRebind = 0x8000 + 1; // WM_APP + 1
    private const uint ModControl = 0x0002;
    private const uint ModNoRepeat = 0x4000;
    private const byte VkControl = 0x11;
    private const byte VkC = 0x43;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint CfUnicodeText = 13;
    private const int CopyWaitMs = 150;

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr hwnd;
        public uint message;
        public UIntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x, y;
    }

    private uint _threadId;

    public void HookKeyboard()
    {
        // GetMessage blocks, so the message loop gets its own thread, which also owns the hotkey.
        var thread = new Thread(Run) { IsBackground = true, Name = "UniConnectKeyboardHook" };
        thread.Start();
    }

    public void RebindHotkey()
    {
        // The hotkey belongs to the hook thread, so that thread is asked to rebind it.
        if (_threadId != 0)
            PostThreadMessage(_threadId, WmRebind, UIntPtr.Zero, IntPtr.Zero);
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        Register();

        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            if (msg.message == WmRebind)
            {
                UnregisterHotKey(IntPtr.Zero, HotkeyId);
                Register();
            }
            else if (msg.message == WmHotkey && (int)msg.wParam.ToUInt32() == HotkeyId)
            {
                OnHotkey();
            }
        }
    }

    private void Register()
    {
        var (virtualKey, control) = MapHotkey(configurationManager.ShortKey);
        var modifiers = (control ? ModControl : 0u) | ModNoRepeat;
        if (RegisterHotKey(IntPtr.Zero, HotkeyId, modifiers, virtualKey))
            logger.LogInformation("Hooked keyboard: {hotkey}", configurationManager.ShortKey);
        else
            logger.LogError("Could not register hotkey '{hotkey}' (error {error}); it may be in use by another application.",
                configurationManager.ShortKey, Marshal.GetLastWin32Error());
    }

    private void OnHotkey()
    {
        try
        {
            keybd_event(VkControl, 0, 0, UIntPtr.Zero);
            keybd_event(VkC, 0, 0, UIntPtr.Zero);
            keybd_event(VkC, 0, KeyEventKeyUp, UIntPtr.Zero);
            keybd_event(VkControl, 0, KeyEventKeyUp, UIntPtr.Zero);
            // The focused application copies asynchronously, so it is given a moment first.
            Thread.Sleep(CopyWaitMs);

            var data = ReadClipboardText();
            logger.LogInformation("Hotkey activated, selection: {data}", data);
            sender.Send(new HookActivatedEvent(data));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not read the selection for the hotkey.");
        }
    }

    private static string ReadClipboardText()
    {
        if (!OpenClipboard(IntPtr.Zero))
            return string.Empty;

        try
        {
            var handle = GetClipboardData(CfUnicodeText);
            var text = handle == IntPtr.Zero ? IntPtr.Zero : GlobalLock(handle);
            if (text == IntPtr.Zero)
                return string.Empty;

            try
            {
                return Marshal.PtrToStringUni(text) ?? string.Empty;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    // Same vocabulary as the Linux and macOS hooks; an unrecognised key falls back to F2.
    private static (uint VirtualKey, bool Control) MapHotkey(string shortKey)
    {
        const string ctrlPrefix = "CTRL+";
        var control = shortKey.StartsWith(ctrlPrefix, StringComparison.OrdinalIgnoreCase);
        var token = (control ? shortKey[ctrlPrefix.Length..] : shortKey).ToUpperInvariant();

        uint virtualKey = token switch
        {
            "D" or "R" or "T" or "U" => token[0],
            ['F', .. var number] when int.TryParse(number, out var n) && n is >= 2 and <= 12 => (uint)(0x70 + n - 1),
            _ => 0x71
        };

        return (virtualKey, control);
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern int GetMessage(out Msg lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint idThread, uint msg, UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint uFormat);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr hMem);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
