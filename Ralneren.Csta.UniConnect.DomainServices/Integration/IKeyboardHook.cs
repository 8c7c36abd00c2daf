/*
 * Contract for installing the keyboard hook and binding the hotkey again.
 */
namespace Ralneren.Csta.UniConnect.DomainServices.Integration;

public interface IKeyboardHook
{
    void HookKeyboard();

    void RebindHotkey();
}
