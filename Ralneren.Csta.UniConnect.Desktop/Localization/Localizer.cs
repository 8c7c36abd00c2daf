/*
 * Looks up translated strings from the Strings resources, and keeps one shared LocalizedString per
 * key so that Refresh can tell every binding created through String to re-read after a language
 * change.
 */
using System.Globalization;

namespace Ralneren.Csta.UniConnect.Desktop.Localization;

public static class Localizer
{
    private static readonly Dictionary<string, LocalizedString> Cache = new(StringComparer.Ordinal);
    private static readonly object Gate = new();
    public static event EventHandler? LanguageChanged;

    public static string Translate(string key)
    {
        var culture = Strings.Culture ?? CultureInfo.CurrentUICulture;
        var value = Strings.ResourceManager.GetString(key, culture);
        // A missing resource shows the key itself, and each two-character sequence backslash-n
        // becomes a real line break, so "A\\nB" turns into two lines.
        return value is null ? key : value.Replace("\\n", Environment.NewLine);
    }

    public static string Format(string key, params object[] arguments)
    {
        // The template follows the UI culture, but the arguments are formatted with
        // CurrentCulture.
        return string.Format(CultureInfo.CurrentCulture, Translate(key), arguments);
    }

    public static LocalizedString String(string key)
    {
        lock (Gate)
        {
            // Entries are never removed, so repeated calls with one key always return the same
            // instance.
            if (!Cache.TryGetValue(key, out var value))
            {
                value = new LocalizedString(key);
                Cache[key] = value;
            }

            return value;
        }
    }

    internal static void Refresh()
    {
        LocalizedString[] values;
        lock (Gate)
        {
            // Taking a copy lets handlers run outside the lock, and a handler that adds a key
            // through String cannot change the dictionary while it is being walked.
            values = [.. Cache.Values];
        }

        foreach (var value in values)
        {
            value.Invalidate();
        }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}
