using System.Collections.Frozen;
using System.Text;
using System.Text.RegularExpressions;

namespace AlteTor.Core.Names;

/// <summary>The name rules, in one place: client and server call the same functions.</summary>
public static partial class CompanyNames
{
    /// <summary>
    /// Lengths are counted in runes of the normalized name, so a character outside the Basic
    /// Multilingual Plane counts once, and spaces trimmed or collapsed by NormalizeName do not
    /// count.
    /// </summary>
    public const int CompanyNameMinLength = 3;
    public const int CompanyNameMaxLength = 32;
    public const int CeoNameMinLength = 2;
    public const int CeoNameMaxLength = 32;
    /// <summary>
    /// Ticker lengths are also counted in runes, but only A to Z passes the character check.
    /// </summary>
    public const int TickerMinLength = 3;
    public const int TickerMaxLength = 5;

    /// <summary>For how many days a name freed by a <i>removal</i> stays unavailable.</summary>
    public const int ReservationDays = 90;

    /// <summary>Words no name or ticker may contain, matched as whole words after folding.</summary>
    public static IReadOnlyList<string> ReservedWords { get; } =
    [
        "altetor",
        "altetor",
        "equipe",
        "admin",
        "administrador",
        "administracao",
        "moderador",
        "moderacao",
        "suporte",
        "sistema",
        "oficial",
        "team",
        "administrator",
        "moderator",
        "support",
        "system",
        "official",
        "staff",
    ];

    /// <summary>Stable on the wire: the client keys its message off it.</summary>
    private static readonly FrozenDictionary<NameIssue, string> WireNames = new Dictionary<NameIssue, string>
    {
        [NameIssue.TooShort] = "too_short", [NameIssue.TooLong] = "too_long",
        [NameIssue.Characters] = "characters", [NameIssue.NoLetter] = "no_letter",
        [NameIssue.Edges] = "edges", [NameIssue.ReservedWord] = "reserved_word",
        [NameIssue.Offensive] = "offensive",
    }.ToFrozenDictionary();

    /// <summary>
    /// ToFrozenDictionary throws on a duplicate key, so two issues sharing one wire name fail when
    /// the type initializes.
    /// </summary>
    private static readonly FrozenDictionary<string, NameIssue> ByWireName =
        WireNames.ToFrozenDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Throws for an issue that has no entry in WireNames.
    /// </summary>
    public static string WireName(NameIssue issue) => WireNames[issue];

    /// <summary>
    /// An unknown wire name gives null rather than an exception.
    /// </summary>
    public static NameIssue? ParseIssue(string wire) => ByWireName.TryGetValue(wire, out NameIssue issue) ? issue : null;

    /// <summary>Letters that decomposition leaves whole, each replaced by its plain spelling.</summary>
    private static readonly FrozenDictionary<char, string> SpecialLetters = new Dictionary<char, string>
    {
        ['\u00DF'] = "ss", ['\u00E6'] = "ae", ['\u0153'] = "oe", ['\u00F8'] = "o", ['\u0111'] = "d",
        ['\u00F0'] = "d", ['\u0142'] = "l", ['\u00FE'] = "th", ['\u0131'] = "i", ['\u0127'] = "h",
        ['\u0167'] = "t", ['\u014B'] = "n", ['\u0138'] = "k", ['\u0140'] = "l", ['\u0180'] = "b", ['\u0192'] = "f",
    }.ToFrozenDictionary();

    /// <summary>Digits and symbols commonly written in place of letters.</summary>
    private static readonly FrozenDictionary<char, char> LetterSwaps = new Dictionary<char, char>
    {
        ['4'] = 'a', ['@'] = 'a', ['0'] = 'o', ['1'] = 'i', ['!'] = 'i', ['3'] = 'e', ['5'] = 's', ['$'] = 's',
        ['7'] = 't',
    }.ToFrozenDictionary();

    /// <summary>The name as it is shown: composed, every run of spaces made one space, and trimmed.</summary>
    public static string NormalizeName(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return JsText.Trim(Spaces().Replace(LatinNormalization.Compose(text), " "));
    }

    /// <summary>The form names are compared by: lower case, accents gone, and every run of spaces and
    /// separators made one space.</summary>
    public static string CompanyNameKey(string text)
    {
        // Here ' . & and - count as spaces, so "Smith & Sons" and "Smith-Sons" both key to "smith
        // sons".
        return JsText.Trim(Separators().Replace(PlainLowerCase(NormalizeName(text)), " "));
    }

    /// <summary>The form the reserved words are looked for in: lower case, accents gone, letter swaps
    /// undone, and everything that is not a letter made one space.</summary>
    public static string FoldForFilter(string text)
    {
        StringBuilder folded = new();
        foreach (char c in PlainLowerCase(text))
        {
            // Swaps run before non-letters are blanked, so "@" and "!" survive as letters: "4dm1n"
            // folds to "admin".
            folded.Append(LetterSwaps.TryGetValue(c, out char swap) ? swap : c);
        }

        // Any letter outside a to z that is left after folding also becomes a space. Reserved
        // words must therefore be lower-case a to z with single spaces, or they never match.
        return NotLetters().Replace(folded.ToString(), " ").Trim();
    }

    /// <summary>Whether the text holds one of the <see cref="ReservedWords"/> as a whole word.</summary>
    public static bool ReservedWordIn(string text)
    {
        // The padding lets a word match at either end while still needing whole words: "Badminton"
        // folds to " badminton ", which holds no " admin ".
        string folded = " " + FoldForFilter(text) + " ";
        return System.Linq.Enumerable.Any(ReservedWords, word => folded.Contains(" " + word + " ", StringComparison.Ordinal));
    }

    private static bool IsAsciiLetter(Rune rune) => rune.Value is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z');

    /// <summary>Latin plus its accented range, without the two mathematical operators <c>×</c> and <c>÷</c>
    /// that sit among its letters and are not letters at all.</summary>
    private static bool IsAccentedLatinLetter(Rune rune) =>
        rune.Value is >= 0x00C0 and <= 0x024F && rune.Value is not (0x00D7 or 0x00F7);

    private static bool IsLetter(Rune rune) => IsAsciiLetter(rune) || IsAccentedLatinLetter(rune);

    private static bool IsLetterOrDigit(Rune rune) => IsLetter(rune) || rune.Value is >= '0' and <= '9';

    /// <summary>Letters, digits, the space and the few marks a company name may hold.</summary>
    private static bool IsAllowed(Rune rune)
    {
        return IsLetterOrDigit(rune) || rune.Value is ' ' or '&' or '\'' or '-' or '.';
    }

    /// <summary>Lower case, accents gone, and the letters decomposition leaves whole spelled out plainly.</summary>
    private static string PlainLowerCase(string text)
    {
        StringBuilder decomposed = new();
        string countable = LatinNormalization.Decompose(text);
        foreach (char c in countable)
        {
            // Drops the combining marks that decomposition split off, so "é" leaves "e".
            if (c is not (>= '\u0300' and <= '\u036F'))
            {
                decomposed.Append(c);
            }
        }

        string lower = JsText.ToLower(decomposed.ToString());
        StringBuilder plain = new(lower.Length);
        foreach (char c in lower)
        {
            // The SpecialLetters keys are all lower case, so this must follow ToLower: "Ø" lowers
            // to "ø" and then becomes "o".
            plain.Append(SpecialLetters.TryGetValue(c, out string? letters) ? letters : c);
        }

        return plain.ToString();
    }

    /// <summary>Every reason a name cannot be a company's or a CEO's, in one order for every caller:
    /// length, characters, letter, edges, reserved words.</summary>
    public static IReadOnlyList<NameIssue> NameIssues(string text, NameKind kind)
    {
        List<Rune> runes = [.. NormalizeName(text).EnumerateRunes()];

        int min, max;
        // Any kind other than CompanyName takes the CEO limits.
        if (kind is NameKind.CompanyName)
        {
            min = CompanyNameMinLength;
            max = CompanyNameMaxLength;
        }
        else
        {
            min = CeoNameMinLength;
            max = CeoNameMaxLength;
        }

        List<NameIssue> issues = [];
        // Length issues do not end the checks. With min below max, at most one of the two is
        // added.
        if (runes.Count < min)
        {
            issues.Add(NameIssue.TooShort);
        }

        if (runes.Count > max)
        {
            issues.Add(NameIssue.TooLong);
        }

        // Returns at once so that no later check runs on characters it does not know. Length
        // issues already found are kept.
        if (!System.Linq.Enumerable.All(runes, IsAllowed))
        {
            issues.Add(NameIssue.Characters);
            return issues;
        }

        if (!System.Linq.Enumerable.Any(runes, IsLetter))
        {
            issues.Add(NameIssue.NoLetter);
        }

        // The first rune must be a letter or digit, and the last may also be a dot, so "Acme Inc."
        // passes and "Acme -" does not. An empty name gives only TooShort and NoLetter.
        if (runes.Count > 0 && (!IsLetterOrDigit(runes[0]) || (!IsLetterOrDigit(runes[^1]) && runes[^1].Value != '.')))
        {
            issues.Add(NameIssue.Edges);
        }

        if (ReservedWordIn(text))
        {
            issues.Add(NameIssue.ReservedWord);
        }

        return issues;
    }

    /// <summary>Upper case, with spaces gone from either end.</summary>
    public static string NormalizeTicker(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the ends are trimmed, so a space inside stays and fails the A to Z check in
        // TickerIssues.
        return JsText.ToUpper(JsText.Trim(text));
    }

    /// <summary>Every reason a ticker cannot be a company's.</summary>
    public static IReadOnlyList<NameIssue> TickerIssues(string ticker)
    {
        ArgumentNullException.ThrowIfNull(ticker);

        List<NameIssue> issues = [];
        int length = System.Linq.Enumerable.Count(ticker.EnumerateRunes());
        if (length < TickerMinLength)
        {
            issues.Add(NameIssue.TooShort);
        }

        if (length > TickerMaxLength)
        {
            issues.Add(NameIssue.TooLong);
        }

        // Expects NormalizeTicker's output: lower case letters fail here, as do digits and spaces.
        if (!System.Linq.Enumerable.All(ticker, c => c is >= 'A' and <= 'Z'))
        {
            issues.Add(NameIssue.Characters);
            return issues;
        }

        // The fold lowers the case, so "STAFF" matches "staff".
        if (ReservedWordIn(ticker))
        {
            issues.Add(NameIssue.ReservedWord);
        }

        return issues;
    }
    /// <summary>
    /// Unicode space characters, including the no-break and ideographic spaces and the byte-order
    /// mark.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[\t\n\v\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF]+")]
    private static partial System.Text.RegularExpressions.Regex Spaces();

    /// <summary>
    /// Must hold the same set as Spaces plus the marks ' . &amp; and -, or names that differ only
    /// in spacing get different keys.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[\t\n\v\f\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF'.&-]+")]
    private static partial System.Text.RegularExpressions.Regex Separators();

    /// <summary>
    /// Runs on lower-cased, swapped text, so only a to z needs to count as a letter.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[^a-z]+")]
    private static partial System.Text.RegularExpressions.Regex NotLetters();
}
