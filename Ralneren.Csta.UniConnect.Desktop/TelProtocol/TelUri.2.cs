namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

/// <summary>
/// Pure helpers for the <c>tel:</c> URI scheme (RFC 3966), used to derive a dial string from a
/// <c>tel:</c> link.
/// </summary>
public static class TelUri
{
    /// <summary>The scheme as it appears in a URI.</summary>
    public const string Scheme = "tel";

    /// <summary>True when <paramref name="value"/> is a <c>tel:</c> URI, case-insensitively.</summary>
    public static bool IsTelUri(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extract a dialable number from a <c>tel:</c> URI, or <c>null</c> when none can be read.
    /// Strips the scheme, any URI parameters (everything after <c>;</c>, e.g. <c>;isub=123</c>)
    /// and percent-encoding, then normalises the remainder to digits and an optional leading
    /// <c>+</c>.
    /// </summary>
    public static string? TryParseNumber(string? value)
    {
        if (!IsTelUri(value))
            return null;

        // The prefix length is fixed, so the scheme is sliced off by length regardless of its
        // case.
        var number = value![(Scheme.Length + 1)..];

        // URI parameters follow a semicolon and are not part of the number.
        var paramIndex = number.IndexOf(';');
        if (paramIndex >= 0)
            number = number[..paramIndex];

        // Unescaped after the parameters are cut, so an encoded semicolon stays part of the
        // number.
        number = Uri.UnescapeDataString(number).Trim();

        // Keep digits and a leading '+', dropping any other formatting characters.
        var builder = new System.Text.StringBuilder(number.Length);
        foreach (var ch in number)
        {
            // A '+' is kept only as the first kept character. Example: "tel:+45%2012-34;ext=9"
            // gives "+451234".
            if (char.IsDigit(ch) || (ch == '+' && builder.Length == 0))
                builder.Append(ch);
        }

        var result = builder.ToString();
        // A lone "+" or only formatting characters yields null rather than an empty dial string.
        return result.Any(char.IsDigit) ? result : null;
    }
}
