/*
 * Recognises tel: URIs case-insensitively and reduces them to digits with an optional leading
 * plus. Parsing strips the scheme, cuts the parameters at the first ';', unescapes and trims the
 * rest, and then filters it character by character. Input with no digit left yields null.
 */
namespace Ralneren.Csta.UniConnect.Desktop.TelProtocol;

using System;
using System.Linq;
using Ralneren.Csta.UniConnect.DomainServices.Integration;

/// <summary>
/// Parses <c>tel:</c> URIs (RFC 3966) into the plain dialable number Uni-Connect's Click2Dial boxes
/// accept; URI parameters such as <c>phone-context</c> or <c>ext</c> are dropped.
/// Kept separate from the OS registration so it is cross-platform and unit-testable.
/// </summary>
public static class TelUri
{
    public const string Scheme = "tel";

    /// <summary>
    /// True when the value starts with the <c>tel:</c> scheme.
    /// </summary>
    public static bool IsTelUri(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extracts the dialable number, or <c>null</c> when the value is not a parseable <c>tel:</c> URI.
    /// Parameters after <c>;</c> (e.g. <c>phone-context</c>, <c>ext</c>) are dropped and only the
    /// digits and a leading <c>+</c> are kept.
    /// </summary>
    public static string? TryParseNumber(string? value)
    {
        if (!IsTelUri(value))
        {
            return null;
        }

        // Skips the scheme length plus the colon. IsTelUri has already confirmed the prefix
        // case-insensitively, so "TEL:" is handled too.
        var remainder = value![(Scheme.Length + 1)..];

        // Everything from the first ';' onwards is URI parameters (phone-context, ext, …).
        var parameterStart = remainder.IndexOf(';');
        // For example, "tel:+45-1234-5678;ext=12" becomes "+45-1234-5678".
        if (parameterStart >= 0)
        {
            remainder = remainder[..parameterStart];
        }

        // Unescaping after the split keeps an encoded %3B from acting as a parameter separator; an
        // encoded %2B becomes a plus.
        remainder = Uri.UnescapeDataString(remainder).Trim();

        var number = new System.Text.StringBuilder(remainder.Length);
        foreach (var ch in remainder)
        {
            // && binds tighter than ||, so a plus is kept only while the output is still empty.
            // For example, " +45 12-34" gives "+451234" and "1+2" gives "12". char.IsDigit also
            // accepts non-ASCII Unicode digits.
            if (char.IsDigit(ch) || ch == '+' && number.Length == 0)
            {
                number.Append(ch);
            }
        }

        var result = number.ToString();
        // A result that is empty or just "+" has no digit, so it returns null.
        return result.Any(char.IsDigit) ? result : null;
    }
}
