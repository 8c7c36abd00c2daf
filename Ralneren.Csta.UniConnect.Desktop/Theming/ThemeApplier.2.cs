using Avalonia.Styling;

namespace Ralneren.Csta.UniConnect.Desktop.Theming;

/// <summary>
/// Applies the configured colour theme to the running application. Persisted value is
/// <c>System</c>, <c>Light</c> or <c>Dark</c>; anything else falls back to OS-follow.
/// </summary>
internal static class ThemeApplier
{
    public const string System = "System";
    public const string Light = "Light";
    public const string Dark = "Dark";

    /// <summary>Map the persisted theme name to a <see cref="ThemeVariant"/>.</summary>
    public static ThemeVariant ToVariant(string? theme) => theme switch
    {
        Light => ThemeVariant.Light,
        Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default,   // "System" (and anything unrecognised) follows the OS
    };

    /// <summary>Set the running application's theme variant.</summary>
    public static void Apply(string? theme)
    {
        // Does nothing when no Avalonia application exists yet, for example when called before
        // startup.
        if (global::Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = ToVariant(theme);
    }
}
