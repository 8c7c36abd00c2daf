namespace Ralneren.Csta.UniConnect.DomainServices.Integration
{
    /// <summary>
    /// Global keyboard hook; RebindHotkey applies a changed hotkey.
    /// </summary>
    public interface IKeyboardHook
    {
        void HookKeyboard();

        void RebindHotkey();
    }
}
