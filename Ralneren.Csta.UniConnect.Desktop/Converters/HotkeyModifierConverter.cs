using System.Globalization;
using Avalonia.Data.Converters;
using Ralneren.Csta.UniConnect.Desktop.KeyHooks;
using Ralneren.Csta.UniConnect.Desktop.Localization;

namespace Ralneren.Csta.UniConnect.Desktop.Converters;

/// <summary>
/// Shows a hotkey such as "CTRL+F2" with the modifier's localized key name; on macOS with the
/// Command key and fn prefix that the macOS hook registers.
/// </summary>
public sealed class HotkeyModifierConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string hotkey)
            return value;

        return OperatingSystem.IsMacOS()
            ? MacHotkey.Label(hotkey)
            : hotkey.Replace("CTRL", Localizer.Translate("Hotkey_Ctrl"), StringComparison.OrdinalIgnoreCase);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
