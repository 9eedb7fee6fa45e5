using System.Globalization;
using System.Numerics;
using System.Text;

namespace AlteTor.Localization;

/// <summary>
/// Formats numbers the way the bound language writes them: their own grouping
/// and decimal marks, their own digits, a sign pattern that may differ per
/// sign, and compact forms such as 1.2M. The infinite formats refuse instead
/// of printing noise because a count can be legitimately infinite when
/// capacity is unbounded.
/// </summary>
public sealed class NumberFormat
{
    /// <summary>The most fraction digits a format accepts.</summary>
    public const int MaxFractionDigits = 15;

    /// <summary>The string for a number that cannot be written plainly.</summary>
    public const string Unknown = "—";

    private readonly string[] _digits;
    private readonly string _decimal;
    private readonly string _group;
    private readonly int _primary;
    private readonly int _secondary;
    private readonly int _minimumGrouping;
    private readonly SignedPattern _decimalPattern;
    private readonly SignedPattern _percentPattern;

    /// <summary>Ascending in power, so the largest that fits a magnitude is the last fit.</summary>
    private readonly IReadOnlyList<CompactPattern> _compact;
    private readonly PluralRules _plurals;

    internal NumberFormat(NumberSymbols symbols, PluralRules plurals)
    {
        // Digits must hold ten strings indexed by digit value; Render and Digit both look digits
        // up by position.
        _digits = symbols.Digits;
        (_decimal, _group) = (symbols.Decimal, symbols.Group);
        (_primary, _secondary) = (symbols.PrimaryGroup, symbols.SecondaryGroup);
        _minimumGrouping = symbols.MinimumGrouping;
        _decimalPattern = symbols.DecimalPattern;
        _percentPattern = symbols.PercentPattern;
        _compact = symbols.Compact;
        _plurals = plurals;
    }

    /// <summary>A general, fraction-rounding decimal.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// maxFractionDigits is outside 0–<see cref="MaxFractionDigits"/>.
    /// </exception>
    public string Decimal(double value, int maxFractionDigits = 3)
    {
        // The digit count is checked before the value, so an out-of-range count throws even for
        // NaN.
        CheckDigits(maxFractionDigits, nameof(maxFractionDigits));

        return !double.IsFinite(value) ? Unknown
            : Render(DecimalNumber.From(value).RoundToFraction(maxFractionDigits), 0, _minimumGrouping, _decimalPattern);
    }

    /// <exception cref="ArgumentOutOfRangeException">
    /// fractionDigits is outside 0–<see cref="MaxFractionDigits"/>.
    /// </exception>
    public string Fixed(double value, int fractionDigits)
    {
        CheckDigits(fractionDigits, nameof(fractionDigits));

        return !double.IsFinite(value) ? Unknown
            : Render(DecimalNumber.From(value).RoundToFraction(fractionDigits), fractionDigits, _minimumGrouping, _decimalPattern);
    }

    /// <summary>A ratio is multiplied by 100; 0.642 is 64 %, not 1 %.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// maxFractionDigits is outside 0–<see cref="MaxFractionDigits"/>.
    /// </exception>
    public string Percent(double ratio, int maxFractionDigits = 0)
    {
        CheckDigits(maxFractionDigits, nameof(maxFractionDigits));
        if (!double.IsFinite(ratio))
        {
            return Unknown;
        }

        var percent = DecimalNumber.From(ratio);
        // Scaling before rounding makes maxFractionDigits count percent digits: 0.642 becomes 64.2
        // and rounds to 64 at the default of 0.
        percent = percent.Scale(2);
        return Render(percent.RoundToFraction(maxFractionDigits), 0, _minimumGrouping, _percentPattern);
    }

    /// <summary>
    /// The same number in as many characters as a tight counter allows —
    /// 1200 → 1.2K, 3000000 → 3M.
    /// </summary>
    public string Compact(double value)
    {
        if (!double.IsFinite(value))
        {
            return Unknown;
        }

        // The divisor follows the magnitude of the value. When rounding carries
        // the number into the next magnitude, it is scaled again by that
        // magnitude's divisor, so 999500 reads "1M" rather than "1,000K".
        var number = DecimalNumber.From(value);
        int divisor = 0;
        if (!number.IsZero)
        {
            int original = number.Magnitude;
            divisor = Divisor(original);
            // Scaling by the divisor before rounding makes the rounding happen in the abbreviated
            // unit: with K at divisor 3, 1234 becomes 1.234 and rounds to 1.2.
            number = CompactRound(number.Scale(-divisor));
            // A changed magnitude means rounding carried over, as 999500 → 999.5 → 1000 does.
            // Magnitude is read only on a nonzero number, here and below.
            if (!number.IsZero && number.Magnitude != original - divisor)
            {
                int finer = Divisor(original + 1);
                // A carry that stays under the same divisor keeps it: 9950 rounds to 10 under K,
                // already right as "10K".
                if (finer != divisor)
                {
                    // Scaling by the difference of divisors moves the rounded number to the
                    // coarser unit: 1000 under K becomes 1 under M.
                    number = CompactRound(number.Scale(divisor - finer));
                    divisor = finer;
                }
            }
        }

        // The sign is left out here and added once around the abbreviated text, so it wraps the
        // compact form as a whole. Grouping needs at least two digits before the primary group,
        // even where the culture would group fewer.
        var text = Render(number, 0, Math.Max(2, _minimumGrouping), Unsigned);

        // Below the smallest threshold there is no pattern; which sign it
        // carries is the decimal pattern's to decide.
        var pattern = Pattern(number.IsZero ? 0 : number.Magnitude + divisor);
        if (pattern is not null)
        {
            // The plural category is chosen from the scaled number, 1.2 rather than 1200. Every
            // pattern must carry an "other" form, or the lookup throws.
            var chosen = pattern.Forms.GetValueOrDefault(_plurals.Select(number))
                ?? pattern.Forms["other"];
            text = chosen.Replace("{0}", text, StringComparison.Ordinal);
        }

        return (number.Negative ? _decimalPattern.Negative : _decimalPattern.Positive)
            .Replace("{0}", text, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads back what this culture's number format writes — group marks
    /// between the digits, one decimal mark. Text not written this way
    /// returns false.
    /// </summary>
    /// <param name="text">The text to parse.</param>
    /// <param name="value">The decoded number; 0 when the text is not one.</param>
    /// <returns>True when the entire text is a number in this format.</returns>
    public bool TryParse(string text, out double value)
    {
        value = 0;
        var span = (text ?? "").Trim();
        var at = 0;
        var negative = false;
        // Only a leading +, - or − is read as a sign; the culture's negative pattern is not
        // consulted.
        if (span.Length > 0 && span[0] is '+' or '-' or '−')
        {
            negative = span[0] != '+';
            at = 1;
        }

        var number = new StringBuilder();
        // One digit count per run between group marks; the first entry is the run before any mark.
        var groups = new List<int> { 0 };
        var fraction = false;
        while (at < span.Length)
        {
            if (Digit(span, at, out var digit, out var length))
            {
                number.Append(digit);
                if (!fraction)
                {
                    groups[^1]++;
                }

                at += length;
            }
            else if (!fraction && At(span, at, _group))
            {
                groups.Add(0);
                at += _group.Length;
            }
            else if (!fraction && At(span, at, _decimal))
            {
                fraction = true;
                number.Append('.');
                at += _decimal.Length;
            }
            else
            {
                return false;
            }
        }

        // Text with no digit, such as "-" or a lone decimal mark, fails, and so does an empty or
        // null string.
        if (!number.ToString().Any(char.IsAsciiDigit) || !Grouped(groups))
        {
            return false;
        }

        var parsed = number.ToString();
        // A leading mark such as ",5" becomes "0.5". Past double's range the result is infinity,
        // not a failure.
        value = double.Parse(
            parsed.StartsWith('.') ? "0" + parsed : parsed,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture);
        // Negating only a nonzero value keeps "-0" from giving negative zero.
        if (negative && value != 0)
        {
            value = -value;
        }

        return true;
    }

    /// <summary>True when the integer's group marks sit where this format writes them.</summary>
    private bool Grouped(List<int> groups)
    {
        // With no group marks any run of digits passes, so "1234567" is accepted.
        if (groups.Count == 1)
        {
            return true;
        }

        // The last run must be a full primary group and the first from one to secondary digits.
        // With 3 and 2, "12,34,567" gives 2, 2, 3 and passes, while ",123" and "123," fail.
        // Minimum grouping is not checked, so "1,234" passes where the format writes "1234".
        if (groups[^1] != _primary || groups[0] == 0 || groups[0] > _secondary)
        {
            return false;
        }

        for (int at = 1; at < groups.Count - 1; at++)
        {
            if (groups[at] != _secondary)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A digit is whatever the language writes as one; 0–9 is accepted beside it.</summary>
    private bool Digit(string text, int position, out char digit, out int length)
    {
        // The culture's digits are tried before ASCII ones; the index of the match is the digit's
        // value.
        for (int at = 0; at < _digits.Length; at++)
        {
            if (At(text, position, _digits[at]))
            {
                digit = (char)('0' + at);
                length = _digits[at].Length;
                return true;
            }
        }

        if (text[position] is >= '0' and <= '9')
        {
            digit = text[position];
            length = 1;
            return true;
        }

        digit = default;
        length = 0;
        return false;
    }

    /// <summary>A plain space may stand for either of the spaces a culture groups with.</summary>
    private static bool At(string text, int position, string symbol)
        => string.CompareOrdinal(text, position, symbol, 0, symbol.Length) == 0
            || (symbol is "\u00A0" or "\u202F" && text[position] == ' ');

    /// <summary>
    /// The rounding a compact number is printed with: at least two significant
    /// digits, and no fraction digits from ten up.
    /// </summary>
    private static DecimalNumber CompactRound(DecimalNumber number)
        => number.RoundToFraction(Math.Max(0, 1 - number.Magnitude));

    /// <summary>
    /// Below the smallest threshold the divisor is 0 and the number is not scaled.
    /// </summary>
    private int Divisor(int magnitude) => Pattern(magnitude)?.Divisor ?? 0;

    /// <summary>The last pattern whose threshold the magnitude reaches; none below the smallest.</summary>
    private CompactPattern? Pattern(int magnitude)
    {
        CompactPattern? found = null;
        foreach (var pattern in _compact)
        {
            // The patterns are ascending, so the first power above the magnitude ends the search.
            if (pattern.Power > magnitude)
            {
                break;
            }

            found = pattern;
        }

        return found;
    }

    private string Render(DecimalNumber number, int minFractionDigits, int minimumGrouping, SignedPattern pattern)
    {
        var integer = number.IntegerDigits;
        var buffer = new StringBuilder();

        // Grouping starts only once minimumGrouping digits stand before the primary group.
        bool group = integer.Length - _primary >= minimumGrouping;
        for (int at = 0; at < integer.Length; at++)
        {
            // integer.Length - at counts the digits from here to the end, so the mark goes before
            // the digit that starts a group.
            if (group && at > 0 && GroupsAfter(integer.Length - at))
            {
                buffer.Append(_group);
            }

            buffer.Append(_digits[integer[at] - '0']);
        }

        // Only Fixed asks for padding: Fixed(2.5, 2) gives "2.50", while Decimal and Percent add
        // no trailing zeros.
        var fraction = number.FractionDigits.PadRight(minFractionDigits, '0');
        if (fraction.Length > 0)
        {
            buffer.Append(_decimal);
            foreach (var digit in fraction)
            {
                buffer.Append(_digits[digit - '0']);
            }
        }

        return (number.Negative ? pattern.Negative : pattern.Positive)
            .Replace("{0}", buffer.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A separator follows the primary group and every secondary one after it,
    /// counting in from the right.
    /// </summary>
    private bool GroupsAfter(int place)
    {
        int remaining = place - _primary;
        // With primary 3 and secondary 2, marks fall before places 3, 5 and 7, giving 1,23,45,678.
        // SecondaryGroup must be above zero; zero makes the modulo throw.
        return remaining >= 0 && remaining % _secondary == 0;
    }

    private static void CheckDigits(int digits, string name)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(digits, name);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(digits, MaxFractionDigits, name);
    }

    private static readonly SignedPattern Unsigned = new("{0}", "{0}");
}

/// <summary>How a number is signed once every mark has been filled in.</summary>
/// <param name="Positive">The positive pattern, {0} standing for the number.</param>
/// <param name="Negative">The negative pattern, {0} standing for the number.</param>
internal sealed record SignedPattern(string Positive, string Negative);

/// <summary>One compact pattern: what a count of Power is abbreviated to.</summary>
/// <param name="Power">The exponent of the threshold this pattern abbreviates.</param>
/// <param name="Divisor">The power of ten the number is divided by.</param>
/// <param name="Forms">The pattern per plural category, {0} standing for the number.</param>
internal sealed record CompactPattern(int Power, int Divisor, IReadOnlyDictionary<string, string> Forms);

/// <summary>The numeric symbols one culture writes its numbers with.</summary>
/// <param name="Digits">Its own digits 0–9, as the strings that stand in for them.</param>
/// <param name="Decimal">The decimal mark as the string that stands in for it.</param>
/// <param name="Group">The digit-grouping mark as the string that stands in for it.</param>
/// <param name="PrimaryGroup">Digits grouped together in the integer's primary place.</param>
/// <param name="SecondaryGroup">Digits grouped together in any higher place.</param>
/// <param name="MinimumGrouping">How many digits must stand before the primary group before any are grouped.</param>
/// <param name="DecimalPattern">The culture's own decimal pattern, positive and negative.</param>
/// <param name="PercentPattern">The culture's own percent pattern, positive and negative.</param>
/// <param name="Compact">The culture's own compact patterns, ascending in power.</param>
internal sealed record NumberSymbols(
    string[] Digits,
    string Decimal,
    string Group,
    int PrimaryGroup,
    int SecondaryGroup,
    int MinimumGrouping,
    SignedPattern DecimalPattern,
    SignedPattern PercentPattern,
    IReadOnlyList<CompactPattern> Compact)
{
    /// <summary>Splits a digit system into its ten digits, one code point each.</summary>
    /// <param name="digits">The ten digits in order, 0 first.</param>
    /// <returns>The ten digits in order, each a string of one code point.</returns>
    /// <exception cref="FormatException">
    /// The digit system is not ten code points.
    /// </exception>
    public static string[] SplitDigits(string digits)
    {
        // Enumerating runes keeps a digit written as a surrogate pair as one digit.
        var split = digits.EnumerateRunes()
            .Select(rune => rune.ToString())
            .ToArray();
        return split.Length == 10
            ? split
            : throw new FormatException(
                $"\"{digits}\" is not ten digits.");
    }
}
