/*
 * Exposes one translation key as a bindable object; Value re-reads the current translation on
 * every access, and Invalidate tells bindings to read it again.
 */
using System.ComponentModel;

namespace Ralneren.Csta.UniConnect.Desktop.Localization;

public sealed class LocalizedString : INotifyPropertyChanged
{
    internal LocalizedString(string key)
    {
        Key = key;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Key { get; }

    public string Value => Localizer.Translate(Key);

    internal void Invalidate()
    {
        // Value stores nothing, so raising the change event is enough for bindings to pick up the
        // new language.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
