/*
 * Turns a stored language string into a CultureInfo, installs it on the Strings resources, the
 * calling thread's UI culture and the default for new threads, and then has Localizer refresh the
 * bound texts. "System" and any unrecognised value map back to the UI culture captured when this
 * class was first used.
 */
namespace Ralneren.Csta.UniConnect.Desktop.Theming;

using System.Globalization;
using Ralneren.Csta.UniConnect.Desktop.Localization;

/// <summary>
/// Applies the application UI-language override. The string setting is one of
/// <c>"System"</c>, <c>"da"</c>, <c>"en"</c>.
/// </summary>
/// <remarks>
/// <see cref="Apply"/> swaps the culture of the shared <see cref="Strings"/> resources at runtime
/// and then refreshes <see cref="Localizer"/> so bound texts re-render immediately.
/// </remarks>
internal static class LanguageApplier
{
    /// <summary>
    /// nameof(System) yields the literal "System", which matches the stored setting value.
    /// </summary>
    public const string System = nameof(System);

    /// <summary>Danish two-letter culture tag.</summary>
    public const string Danish = "da";

    /// <summary>English two-letter culture tag.</summary>
    public const string English = "en";

    // Captured before any runtime override has been applied, so
    // "System" keeps following the operating system.
    private static readonly CultureInfo OsUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Maps a setting string to the <see cref="CultureInfo"/> to apply. <c>"System"</c> (or an
    /// unrecognised value) yields the OS UI culture; <c>"da"</c>/<c>"en"</c> yield that culture.
    /// </summary>
    public static CultureInfo ToCulture(string language) =>
        language switch {
            Danish => new CultureInfo(Danish),
            English => new CultureInfo(English),
            _ => OsUiCulture,
        };

    /// <summary>
    /// Applies a language override at runtime. Callable repeatedly as the user switches between
    /// language options (<c>"System"</c> restores the OS language). Bound UI text switches
    /// immediately via <see cref="Localizer"/>.
    /// </summary>
    public static void Apply(string language)
    {
        var culture = ToCulture(language);
        // The resource culture is set first and Localizer.Refresh runs last, so the refresh reads
        // texts in the new culture.
        Strings.Culture = culture;
        CultureInfo.CurrentUICulture = culture;
        // CurrentUICulture affects only the calling thread; DefaultThreadCurrentUICulture also
        // covers threads created afterwards.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Localizer.Refresh();
    }
}
