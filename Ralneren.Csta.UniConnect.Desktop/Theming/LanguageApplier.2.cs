using System.Globalization;
using Ralneren.Csta.UniConnect.Desktop.Localization;

namespace Ralneren.Csta.UniConnect.Desktop.Theming;

/// <summary>
/// Applies the configured UI language: maps the persisted value (<c>System</c>, <c>da</c> or
/// <c>en</c>) to a <see cref="CultureInfo"/> and switches the active locale for both .NET and
/// the in-app <see cref="Strings"/> lookups — then refreshes the localized text.
/// </summary>
internal static class LanguageApplier
{
    public const string System = "System";
    public const string Danish = "da";
    public const string English = "en";

    /// <summary>
    /// Captured once when the class is first used, before Apply changes CurrentUICulture, so
    /// "System" keeps meaning the OS language.
    /// </summary>
    private static readonly CultureInfo OsUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>Map the persisted language value to a target <see cref="CultureInfo"/>.</summary>
    public static CultureInfo ToCulture(string? language) => language switch
    {
        Danish => new CultureInfo(Danish),
        English => new CultureInfo(English),
        _ => OsUiCulture,   // "System" (and anything unrecognised) follows the operating system
    };

    /// <summary>
    /// Switch the active UI language: update both the .NET culture and the in-app string table,
    /// then refresh the localized text across the app.
    /// </summary>
    public static void Apply(string? language)
    {
        var culture = ToCulture(language);
        // The string table's culture is set explicitly so lookups do not depend on the calling
        // thread's culture.
        Strings.Culture = culture;
        CultureInfo.CurrentUICulture = culture;
        // Also set as the default for threads created later, which would otherwise keep the
        // original culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Runs last so the refreshed text is read under the new culture.
        Localizer.Refresh();
    }
}
