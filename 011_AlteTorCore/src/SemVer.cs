using System.Globalization;
using System.Text.RegularExpressions;

namespace AlteTor.Core;

/// <summary>
/// One dot-separated identifier of a pre-release or a build, kept whole and, where it is a
/// numeral, also as the number: the two are ordered differently.
/// </summary>
public readonly record struct SemVerIdentifier(string Text, long? Number);

/// <summary>
/// A semantic version, parsed strictly to semver.org and compared by its precedence.
/// </summary>
public sealed partial class SemVer
{
    /// <summary>
    /// Checked before the regex runs, so overlong text is refused without being matched.
    /// </summary>
    private const int MaxLength = 256;
    /// <summary>
    /// 2^53 − 1, the largest integer a JavaScript number holds exactly.
    /// </summary>
    private const long MaxSafeInteger = 9_007_199_254_740_991;

    private SemVer(
        long major,
        long minor,
        long patch,
        IReadOnlyList<SemVerIdentifier> prerelease,
        IReadOnlyList<string> build)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
        Build = build;
    }

    public long Major { get; }

    public long Minor { get; }

    public long Patch { get; }

    public IReadOnlyList<SemVerIdentifier> Prerelease { get; }

    public IReadOnlyList<string> Build { get; }

    /// <summary>
    /// Parses one semantic version strictly, leading zeros refused in the numbers. Returns null
    /// when the text is not one, when it is longer than 256 characters, or when a numeric
    /// field exceeds Number.MAX_SAFE_INTEGER — the wire is JavaScript's the same way.
    /// </summary>
    public static SemVer? Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > MaxLength)
        {
            return null;
        }

        var match = Pattern().Match(text);
        if (!match.Success)
        {
            return null;
        }

        // Groups 1 to 3 are major, minor and patch. The regex has already refused leading zeros,
        // and SafeInteger refuses values above the safe maximum.
        if (SafeInteger(match.Groups[1].Value) is not { } major
            || SafeInteger(match.Groups[2].Value) is not { } minor
            || SafeInteger(match.Groups[3].Value) is not { } patch)
        {
            return null;
        }

        var prerelease = new List<SemVerIdentifier>();
        if (match.Groups[4].Success)
        {
            foreach (var identifier in match.Groups[4].Value.Split('.'))
            {
                // An identifier counts as numeric only when it is all digits with no leading zero;
                // "1a" stays text. A numeric identifier that is too large makes the whole parse
                // fail.
                if (NumericIdentifier().IsMatch(identifier))
                {
                    if (SafeInteger(identifier) is not { } number)
                    {
                        return null;
                    }

                    prerelease.Add(new SemVerIdentifier(identifier, number));
                }
                else
                {
                    prerelease.Add(new SemVerIdentifier(identifier, null));
                }
            }
        }

        // Build identifiers stay as text; they never take part in Compare.
        var build = match.Groups[5].Success ? match.Groups[5].Value.Split('.') : [];

        return new SemVer(major, minor, patch, prerelease, build);
    }

    /// <summary>The precedence comparison, signed; build metadata does not take part. Throws when either is not a version.</summary>
    public static int Compare(string a, string b) => Compare(Required(a), Required(b));

    public static int Compare(SemVer a, SemVer b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var difference = a.Major.CompareTo(b.Major);
        if (difference == 0)
        {
            difference = a.Minor.CompareTo(b.Minor);
        }

        if (difference == 0)
        {
            difference = a.Patch.CompareTo(b.Patch);
        }

        if (difference != 0)
        {
            return Math.Sign(difference);
        }

        return ComparePrerelease(a.Prerelease, b.Prerelease);
    }

    private static int ComparePrerelease(IReadOnlyList<SemVerIdentifier> a, IReadOnlyList<SemVerIdentifier> b)
    {
        // A version with no pre-release outranks one with a pre-release: 1.0.0-alpha < 1.0.0. When
        // both have none, the versions are equal.
        if (a.Count == 0 || b.Count == 0)
        {
            // A version without a pre-release outranks one with.
            return b.Count.CompareTo(a.Count) is < 0 ? -1 : b.Count > a.Count ? 1 : 0;
        }

        // A list that runs out first ranks lower when everything before that point was equal:
        // 1.0.0-alpha < 1.0.0-alpha.1.
        for (var index = 0; index < Math.Max(a.Count, b.Count); index++)
        {
            if (index == a.Count)
            {
                return -1;
            }

            if (index == b.Count)
            {
                return 1;
            }

            var first = a[index];
            var second = b[index];
            // Numbers compare as numbers (2 < 10), and a number ranks below text. Text compares
            // ordinally, so "Beta" < "alpha" and 1.0.0-alpha.1 < 1.0.0-alpha.beta.
            var difference = first.Number is not null && second.Number is not null
                ? first.Number.Value.CompareTo(second.Number.Value)
                : first.Number is not null
                    ? -1
                    : second.Number is not null
                        ? 1
                        : string.CompareOrdinal(first.Text, second.Text);
            if (difference != 0)
            {
                return Math.Sign(difference);
            }
        }

        return 0;
    }

    private static SemVer Required(string text) =>
        Parse(text) ?? throw new FormatException($"Invalid semantic version: \"{text}\"");

    private static long? SafeInteger(string digits)
    {
        // At most 16 digits, so a parsed value always fits in a long; NumberStyles.None allows
        // digits only, with no sign and no whitespace.
        return digits.Length <= 16
            && long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number <= MaxSafeInteger
                ? number
                : null;
    }

    /// <summary>
    /// \z and not $, because $ would also accept a trailing newline.
    /// </summary>
    [GeneratedRegex(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-((?:0|[1-9][0-9]*|[0-9]*[a-zA-Z-][0-9a-zA-Z-]*)(?:\.(?:0|[1-9][0-9]*|[0-9]*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\+([0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    [GeneratedRegex(@"^(0|[1-9][0-9]*)\z", RegexOptions.CultureInvariant)]
    private static partial Regex NumericIdentifier();
}
