using System.Collections.Frozen;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace AlteTor.Core;

/// <summary>
/// Text handling that follows the ECMAScript language instead of the .NET invariant culture: upper-casing
/// <c>"ß"</c> gives <c>"SS"</c>, trimming also removes U+FEFF, and numbers are parsed by the
/// <c>StringNumericLiteral</c> grammar.
/// </summary>
public static partial class JsText
{
    /// <summary>
    /// The keys are single chars because ToUpper looks up one char at a time. Each mapping adds at
    /// most two characters.
    /// </summary>
    private static readonly FrozenDictionary<char, string> FullUpperCase =
        new Dictionary<char, string>
        {
            ['ß'] = "SS",
            // Characters whose full upper-case mapping is more than one character.
            ['ŉ'] = "ʼN",
            ['ǰ'] = "J̌",
            ['ẖ'] = "H̱",
            ['ẗ'] = "T̈",
            ['ẘ'] = "W̊",
            ['ẙ'] = "Y̊",
            ['ẚ'] = "Aʾ",
            ['ﬀ'] = "FF",
            ['ﬁ'] = "FI",
            ['ﬂ'] = "FL",
            ['ﬃ'] = "FFI",
            ['ﬄ'] = "FFL",
            ['ﬅ'] = "ST",
            ['ﬆ'] = "ST",
            ['\u0587'] = "\u0535\u0552", ['\uFB13'] = "\u0544\u0546", ['\uFB14'] = "\u0544\u0535",
            ['\uFB15'] = "\u0544\u053B", ['\uFB16'] = "\u054E\u0546", ['\uFB17'] = "\u0544\u053D",
            ['\u0390'] = "\u0399\u0308\u0301", ['\u03B0'] = "\u03A5\u0308\u0301",
            ['\u1F50'] = "\u03A5\u0313", ['\u1F52'] = "\u03A5\u0313\u0300", ['\u1F54'] = "\u03A5\u0313\u0301", ['\u1F56'] = "\u03A5\u0313\u0342",
            ['\u1F80'] = "\u1F08\u0399", ['\u1F81'] = "\u1F09\u0399", ['\u1F82'] = "\u1F0A\u0399", ['\u1F83'] = "\u1F0B\u0399",
            ['\u1F84'] = "\u1F0C\u0399", ['\u1F85'] = "\u1F0D\u0399", ['\u1F86'] = "\u1F0E\u0399", ['\u1F87'] = "\u1F0F\u0399",
            ['\u1F88'] = "\u1F08\u0399", ['\u1F89'] = "\u1F09\u0399", ['\u1F8A'] = "\u1F0A\u0399", ['\u1F8B'] = "\u1F0B\u0399",
            ['\u1F8C'] = "\u1F0C\u0399", ['\u1F8D'] = "\u1F0D\u0399", ['\u1F8E'] = "\u1F0E\u0399", ['\u1F8F'] = "\u1F0F\u0399",
            ['\u1F90'] = "\u1F28\u0399", ['\u1F91'] = "\u1F29\u0399", ['\u1F92'] = "\u1F2A\u0399", ['\u1F93'] = "\u1F2B\u0399",
            ['\u1F94'] = "\u1F2C\u0399", ['\u1F95'] = "\u1F2D\u0399", ['\u1F96'] = "\u1F2E\u0399", ['\u1F97'] = "\u1F2F\u0399",
            ['\u1F98'] = "\u1F28\u0399", ['\u1F99'] = "\u1F29\u0399", ['\u1F9A'] = "\u1F2A\u0399", ['\u1F9B'] = "\u1F2B\u0399",
            ['\u1F9C'] = "\u1F2C\u0399", ['\u1F9D'] = "\u1F2D\u0399", ['\u1F9E'] = "\u1F2E\u0399", ['\u1F9F'] = "\u1F2F\u0399",
            ['\u1FA0'] = "\u1F68\u0399", ['\u1FA1'] = "\u1F69\u0399", ['\u1FA2'] = "\u1F6A\u0399", ['\u1FA3'] = "\u1F6B\u0399",
            ['\u1FA4'] = "\u1F6C\u0399", ['\u1FA5'] = "\u1F6D\u0399", ['\u1FA6'] = "\u1F6E\u0399", ['\u1FA7'] = "\u1F6F\u0399",
            ['\u1FA8'] = "\u1F68\u0399", ['\u1FA9'] = "\u1F69\u0399", ['\u1FAA'] = "\u1F6A\u0399", ['\u1FAB'] = "\u1F6B\u0399",
            ['\u1FAC'] = "\u1F6C\u0399", ['\u1FAD'] = "\u1F6D\u0399", ['\u1FAE'] = "\u1F6E\u0399", ['\u1FAF'] = "\u1F6F\u0399",
            ['\u1FB2'] = "\u1FBA\u0399", ['\u1FB3'] = "\u0391\u0399", ['\u1FB4'] = "\u0386\u0399", ['\u1FB6'] = "\u0391\u0342",
            ['\u1FB7'] = "\u0391\u0342\u0399", ['\u1FBC'] = "\u0391\u0399",
            ['\u1FC2'] = "\u1FCA\u0399", ['\u1FC3'] = "\u0397\u0399", ['\u1FC4'] = "\u0389\u0399", ['\u1FC6'] = "\u0397\u0342",
            ['\u1FC7'] = "\u0397\u0342\u0399", ['\u1FCC'] = "\u0397\u0399",
            ['\u1FD2'] = "\u0399\u0308\u0300", ['\u1FD3'] = "\u0399\u0308\u0301", ['\u1FD6'] = "\u0399\u0342", ['\u1FD7'] = "\u0399\u0308\u0342",
            ['\u1FE2'] = "\u03A5\u0308\u0300", ['\u1FE3'] = "\u03A5\u0308\u0301", ['\u1FE4'] = "\u03A1\u0313",
            ['\u1FE6'] = "\u03A5\u0342", ['\u1FE7'] = "\u03A5\u0308\u0342",
            ['\u1FF2'] = "\u1FFA\u0399", ['\u1FF3'] = "\u03A9\u0399", ['\u1FF4'] = "\u038F\u0399", ['\u1FF6'] = "\u03A9\u0342",
            ['\u1FF7'] = "\u03A9\u0342\u0399", ['\u1FFC'] = "\u03A9\u0399",
        }.ToFrozenDictionary();

    /// <summary>
    /// The <c>WhiteSpace</c> and <c>LineTerminator</c> characters of ECMAScript, zero-width space excluded, as the
    /// body of a <c>[...]</c> class for a regex.
    /// </summary>
    public const string WhiteSpaceClass = "\\t\\n\\v\\f\\r \\u00A0\\u1680\\u2000-\\u200A\\u2028\\u2029\\u202F\\u205F\\u3000\\uFEFF";

    /// <summary>The <c>WhiteSpace</c> and <c>LineTerminator</c> productions of the ECMAScript lexical grammar.</summary>
    public static bool IsWhiteSpace(char c) => c switch
    {
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' => true,
        >= '\u2000' and <= '\u200A' => true,
        '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF' => true,
        _ => false,
    };

    /// <summary>
    /// <c>String.prototype.trim</c>. <see cref="string.Trim()"/> uses Unicode's <c>White_Space</c>, which keeps U+FEFF.
    /// </summary>
    public static string Trim(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        int start = 0;
        int end = text.Length;
        while (start < end && IsWhiteSpace(text[start]))
        {
            start++;
        }

        while (end > start && IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        return text[start..end];
    }

    /// <summary>
    /// <c>String.prototype.toUpperCase</c>, which uses the full <c>Uppercase_Mapping</c>: where that is several
    /// characters (U+00DF: <c>"SS"</c>), <see cref="string.ToUpperInvariant"/> leaves the character alone.
    /// </summary>
    public static string ToUpper(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The loop below relies on ToUpperInvariant keeping one char for each char, so simple[i]
        // lines up with text[i].
        string simple = text.ToUpperInvariant();

        // Only the characters in FullUpperCase come out differently from ToUpperInvariant().
        if (!text.Any(FullUpperCase.ContainsKey))
        {
            return simple;
        }

        // The extra 4 is only a first guess: "ßﬃ" grows from 2 characters to 5, and the builder
        // grows as needed.
        StringBuilder result = new(text.Length + 4);
        for (int i = 0; i < text.Length; i++)
        {
            result.Append(FullUpperCase.TryGetValue(text[i], out string? mapping) ? mapping : simple[i]);
        }

        return result.ToString();
    }

    /// <summary>
    /// <c>String.prototype.toLowerCase</c>. Σ lowercases by its <i>final sigma</i> rule (<c>SpecialCasing.txt</c>),
    /// and U+0130 becomes <c>i</c> followed by a combining dot above. The rest is the simple mapping of
    /// <see cref="string.ToLowerInvariant"/>.
    /// </summary>
    public static string ToLower(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string simple = text.ToLowerInvariant();
        if (text.AsSpan().IndexOfAny('İ', 'Σ') < 0)
        {
            return simple;
        }

        StringBuilder result = new(text.Length + 4);
        for (int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case 'İ':
                    // This is two characters: i followed by U+0307.
                    result.Append("i̇");
                    break;
                case 'Σ':
                    result.Append(IsFinalSigma(text, i) ? 'ς' : 'σ');
                    break;
                default:
                    result.Append(simple[i]);
                    break;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// <c>Number(String)</c>, the <c>StringNumericLiteral</c> grammar of ECMAScript: whitespace around, <c>Infinity</c>,
    /// the decimal form, and the <c>0x</c>/<c>0o</c>/<c>0b</c> integer forms. Everything else is NaN, and "" is 0.
    /// </summary>
    public static double ToNumber(string text)
    {
        // Trim throws on null, so a null text gives ArgumentNullException rather than NaN.
        string trimmed = Trim(text);
        if (trimmed.Length == 0)
        {
            // A text of whitespace only also gives 0, not NaN.
            return 0;
        }

        // The length must exceed 2, so "0x" with no digits goes to the decimal test and is NaN. No
        // sign is allowed on these forms: "-0x10" starts with '-', and the decimal test rejects
        // it.
        if (trimmed.Length > 2 && trimmed[0] == '0')
        {
            // The prefix letter is matched in either case, so 0X, 0O and 0B are accepted. "0e5"
            // gets radix 0 and is parsed as a decimal, giving 0.
            int radix = char.ToLowerInvariant(trimmed[1]) switch
            {
                'x' => 16,
                'o' => 8,
                'b' => 2,
                _ => 0,
            };
            if (radix != 0)
            {
                return NonDecimalInteger(trimmed.AsSpan(2), radix);
            }
        }

        // The pattern is case-sensitive, so "infinity" is NaN. "5." and ".5" pass, but "." alone
        // does not.
        if (!DecimalLiteral().IsMatch(trimmed))
        {
            return double.NaN;
        }

        return trimmed.EndsWith("Infinity", StringComparison.Ordinal)
            ? trimmed[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity
            : double.Parse(
                trimmed,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// The integer part of the grammar. ECMAScript rounds to the <i>nearest</i> double, so the digits are collected
    /// exactly and rounded once at the end.
    /// </summary>
    private static double NonDecimalInteger(ReadOnlySpan<char> digits, int radix)
    {
        BigInteger value = BigInteger.Zero;
        foreach (char c in digits)
        {
            int digit = c switch
            {
                >= '0' and <= '9' => c - '0',
                >= 'a' and <= 'f' => c - 'a' + 10,
                >= 'A' and <= 'F' => c - 'A' + 10,
                _ => radix,
            };
            if (digit >= radix)
            {
                return double.NaN;
            }

            value = (value * radix) + digit;
        }

        return RoundToDouble(value);
    }

    /// <summary>Rounds to the nearest double, half to even as IEEE does.</summary>
    private static double RoundToDouble(BigInteger value)
    {
        int bits = (int)value.GetBitLength();
        if (bits <= 53)
        {
            // Exactly representable already; the cast cannot saturate.
            return (long)value;
        }

        // For 2^53 + 3, which has 54 bits, one bit is dropped: kept is 2^52 + 1 and the remainder
        // 1 equals half. kept is odd, so it becomes 2^52 + 2, giving 2^53 + 4. For 2^53 + 1 the
        // tie keeps the even 2^52, giving 2^53.
        int dropped = bits - 53;
        BigInteger kept = value >> dropped;
        BigInteger remainder = value - (kept << dropped);
        BigInteger half = BigInteger.One << (dropped - 1);
        if (remainder > half || (remainder == half && !kept.IsEven))
        {
            kept += BigInteger.One;
        }

        // kept may reach 2^53 after rounding up, which is still exact in long and double. From
        // 1025 bits on, ScaleB overflows to PositiveInfinity.
        return Math.ScaleB((long)kept, dropped);
    }

    /// <summary>
    /// Whether the <c>Σ</c> at <paramref name="index"/> is a final sigma: there is a cased character before it
    /// (ignoring the <c>Case_Ignorable</c> characters in between), and there is not one after it.
    /// </summary>
    /// <remarks>
    /// Surrogate pairs are walked as a pair rather than per <c>char</c> (<see cref="Rune.DecodeLastFromUtf16"/>).
    /// </remarks>
    private static bool IsFinalSigma(string text, int index)
    {
        // The walk starts at index, so the Σ itself is not examined. "ΟΔΟΣ" gives ς. A lone "Σ"
        // gives σ because nothing cased comes before it, and "ΑΣΑ" gives σ.
        int start = index;
        while (start > 0)
        {
            // length is at least one for non-empty input, so the walk back always moves.
            Rune.DecodeLastFromUtf16(text.AsSpan(0, start), out Rune rune, out int length);
            start -= length;
            if (!IsCaseIgnorable(rune))
            {
                if (!IsCased(rune))
                {
                    return false;
                }

                int end = index + 1;
                while (end < text.Length)
                {
                    Rune.DecodeFromUtf16(text.AsSpan(end), out rune, out int after);
                    end += after;
                    if (!IsCaseIgnorable(rune))
                    {
                        return !IsCased(rune);
                    }
                }

                return true;
            }
        }

        return false;
    }

    private static bool IsCased(Rune rune) => Rune.GetUnicodeCategory(rune) is
        UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter;

    /// <summary>
    /// The explicit list covers punctuation such as the apostrophe and the full stop, which none of
    /// the categories above includes.
    /// </summary>
    private static bool IsCaseIgnorable(Rune rune) => Rune.GetUnicodeCategory(rune) switch
    {
        UnicodeCategory.NonSpacingMark or
        UnicodeCategory.EnclosingMark or
        UnicodeCategory.ModifierSymbol or
        UnicodeCategory.ModifierLetter or
        UnicodeCategory.Format => true,
        _ => rune.Value is
            '\'' or '.' or ':' or '\u00B7' or '\u0387' or '\u055F' or '\u05F4' or
            '\u2018' or '\u2019' or '\u2024' or '\u2027' or '\uFE13' or '\uFE52' or '\uFE55' or
            '\uFF07' or '\uFF0E' or '\uFF1A',
    };

    /// <summary>The <c>StrDecimalLiteral</c> of ECMAScript, <c>Infinity</c> included, anchored at both ends.</summary>
    [GeneratedRegex(@"^[+-]?(?:Infinity|(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?)\z", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalLiteral();
}
