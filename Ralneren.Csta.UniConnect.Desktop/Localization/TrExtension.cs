/*
 * Lets markup write a key and receive a one-way binding to that key's shared LocalizedString.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Ralneren.Csta.UniConnect.Desktop.Localization;

public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var localized = Localizer.String(Key);
        // Because this binds to Value rather than returning text, a later Refresh updates the UI
        // without reloading it.
        return new Binding(nameof(LocalizedString.Value))
        {
            Source = localized,
            Mode = BindingMode.OneWay
        };
    }
}
