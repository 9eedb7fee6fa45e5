/*
 * Checks CLI login inputs: six-digit verification codes, password length bounds, and emails that
 * are trimmed and lowercased before a length cap and a pattern test.
 */
using System.Text.RegularExpressions;
using AlteTor.Core;

namespace AlteTor.Session;

/// <summary>
/// Pure validation for the CLI login flow.
/// </summary>
public static partial class AuthRules
{
    public const int VerificationCodeLength = 6;
    public const int PasswordMinLength = 10;
    public const int PasswordMaxLength = 128;
    public const int EmailMaxLength = 254;

    public static bool IsVerificationCode(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Any character outside ASCII '0'–'9' gives an index of zero or more, so "012345" passes
        // and "12a456" fails.
        return value.Length == VerificationCodeLength
            && value.AsSpan().IndexOfAnyExceptInRange('0', '9') < 0;
    }

    public static bool IsAcceptablePassword(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var length = value.Length;
        // Both bounds are inclusive and count UTF-16 code units.
        return length >= PasswordMinLength && length <= PasswordMaxLength;
    }

    public static string NormalizeEmail(string value) => JsText.ToLower(JsText.Trim(value));

    public static bool IsPlausibleEmail(string value)
    {
        var normalized = NormalizeEmail(value);
        // The 254 limit applies after trimming.
        return normalized.Length <= EmailMaxLength && EmailPattern().IsMatch(normalized);
    }

    /// <summary>
    /// Needs exactly one '@', then a dot with characters on both sides; the listed whitespace is
    /// excluded, and \z rejects a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[^\t\n\v\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF@]+@[^\t\n\v\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF@]+\.[^\t\n\v\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF@]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();
}
