/*
 * Maps the stored theme string to an Avalonia ThemeVariant and sets it on the running application.
 * "Light" and "Dark" force that variant, while "System" and any unrecognised value use Default.
 * Nothing happens when no Application exists yet.
 */
namespace Ralneren.Csta.UniConnect.Desktop.Theming;

using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

/// <summary>
/// Applies the application colour-scheme override. The string setting is one of
/// <c>"System"</c>, <c>"Light"</c>, <c>"Dark"</c>.
/// </summary>
/// <remarks>
/// The override is applied through the application-level
/// <see cref="Application.RequestedThemeVariant"/>, which all theme-variant-aware resources follow.
/// </remarks>
internal static class ThemeApplier
{
    public const string System = nameof(System);
    public const string Light = nameof(Light);
    public const string Dark = nameof(Dark);

    /// <summary>
    /// Applies a colour-scheme override. For <c>"System"</c> the variant is
    /// <see cref="ThemeVariant.Default"/>, which follows the operating system; otherwise
    /// the explicit variant is forced.
    /// </summary>
    public static void Apply(string theme)
    {
        // Before Avalonia has created the application the call returns, and the choice is not
        // applied.
        if (Application.Current is null)
        {
            return;
        }

        Application.Current.RequestedThemeVariant = ToVariant(theme);
    }

    /// <summary>
    /// Maps a setting string to the corresponding <see cref="ThemeVariant"/>.
    /// </summary>
    public static ThemeVariant ToVariant(string theme)
    {
        // Matching is exact and case-sensitive: "light" falls through to Default.
        return theme switch {
            Light => ThemeVariant.Light,
            Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }
}
