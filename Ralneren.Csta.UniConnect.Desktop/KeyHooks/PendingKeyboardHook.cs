/*
 * Implements the keyboard-hook contract without hooking anything: HookKeyboard only logs a warning
 * that click-to-dial is inactive, and RebindHotkey has nothing to re-arm.
 */
using Microsoft.Extensions.Logging;

using Ralneren.Csta.UniConnect.DomainServices.Integration;

namespace Ralneren.Csta.UniConnect.Desktop.KeyHooks;

public sealed class PendingKeyboardHook(ILogger<PendingKeyboardHook> logger) : IKeyboardHook
{
    public void HookKeyboard() => logger.LogWarning(
        "Global keyboard hook not yet implemented on the Avalonia host. The click-to-dial hotkey is inactive in this build.");

    public void RebindHotkey() { /* inactive build — nothing is hooked yet */ }
}
