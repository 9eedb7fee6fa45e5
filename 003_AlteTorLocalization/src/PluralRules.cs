using System.Globalization;
using System.Numerics;

namespace AlteTor.Localization;

/// <summary>
/// The CLDR plural rules of one locale (TR35 cardinal rules). Unlike every
/// other formatter here this one also depends on the <b>number itself</b>, not
/// only on the current language: Polish keeps three forms of a noun
/// (<c>moduł, moduły, modułów</c>), so no fixed choice can be right for every count.
/// </summary>
public sealed class PluralRules
{
    /// <summary>
    /// The form every locale has, and the answer when no rule matches.
    /// </summary>
    public const string Other = "other";

    /// <summary>
    /// The order rules are tried in, which is also the order of Categories. "other" is absent
    /// because it has no rule: Parse rejects it as a key, and Select falls back to it.
    /// </summary>
    private static readonly string[] CategoryOrder = ["zero", "one", "two", "few", "many"];

    private readonly IReadOnlyList<(string Category, Condition Condition)> _rules;

    private PluralRules(IReadOnlyList<(string Category, Condition Condition)> rules)
    {
        _rules = rules;

        // Other always comes last, after exactly the categories that have a rule. Rules for one
        // and few give [one, few, other].
        var categories = new List<string>(rules.Select(rule => rule.Category))
        {
            Other
        };
        Categories = categories.AsReadOnly();
    }

    /// <summary>
    /// Parses the rule block of one locale: one condition in the CLDR notation
    /// (<c>n = 1</c>, <c>i % 10 = 2..4 and i % 100 != 12..14</c>) per category.
    /// </summary>
    public static PluralRules Parse(IReadOnlyDictionary<string, string> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Every key is checked before any rule is parsed, so an unknown category is reported even
        // when another rule is malformed.
        foreach (string category in rules.Keys)
        {
            if (!CategoryOrder.Contains(category, StringComparer.Ordinal))
            {
                throw new FormatException($"'{category}' is not a CLDR plural category.");
            }
        }

        // Rules are stored in CategoryOrder, not in the dictionary's enumeration order. Select
        // returns the first match, so overlapping rules always resolve the same way.
        var parsed = CategoryOrder
            .Where(rules.ContainsKey)
            .Select(category => (category, new RuleParser(rules[category]).Parse()))
            .ToList();
        return new PluralRules(parsed.AsReadOnly());
    }

    /// <summary>Every form this one may answer with, in CLDR order and ending in <c>other</c>.</summary>
    public IReadOnlyList<string> Categories
    {
        get;
    }

    /// <summary>The form of one <b>count</b>.</summary>
    public string Select(double value) =>
        double.IsFinite(value)
            ? Select(DecimalNumber.From(value).RoundToFraction(FractionDigits))
            : Other;

    /// <summary>The fraction digits a count is rounded to before its form is chosen.</summary>
    public const int FractionDigits = 3;

    /// <summary>
    /// Tries each rule in CategoryOrder and returns the first that matches. A locale with no rules
    /// answers other for every count.
    /// </summary>
    internal string Select(DecimalNumber shown)
    {
        var n = new Operands(shown);
        foreach ((string category, Condition condition) in _rules)
        {
            if (condition.Matches(n))
            {
                return category;
            }
        }

        return Other;
    }

    /// <summary>The operands TR35 defines over a number (i, f, v, w, t).</summary>
    private readonly struct Operands(DecimalNumber shown)
    {
        /// <summary>
        /// n shares the integer part with i. Relation keeps n from matching its integer ranges when
        /// the count has a nonzero fraction.
        /// </summary>
        public BigInteger Value(char operand) => operand switch
        {
            'i' or 'n' => Integer,
            'v' => shown.FractionDigits.Length,
            'w' => Trimmed().Digits,
            'f' => shown.Fraction,
            't' => Trimmed().Fraction,
            // Compact notation is not supported; these exist so a rule that
            // uses them still parses.
            'c' or 'e' => BigInteger.Zero,
            _ => throw new InvalidOperationException($"Unknown operand {operand}.")
        };

        private (BigInteger Fraction, int Digits) Trimmed()
        {
            BigInteger fraction = shown.Fraction;
            int digits = shown.FractionDigits.Length;
            while (digits > 0 && fraction % 10 == 0)
            {
                fraction /= 10;
                digits--;
            }

            return (fraction, digits);
        }

        public bool HasFraction
        {
            get;
        } = shown.Fraction != 0;

        public BigInteger Integer
        {
            get;
        } = shown.Integer;
    }

    private sealed record Range(BigInteger Low, BigInteger High);

    private sealed record Relation(char Operand, BigInteger? Modulus, bool Equal, Range[] Ranges)
    {
        public bool Matches(Operands operands)
        {
            // The ranges of `n` hold integers, so a count with a nonzero fraction
            // never lies in them (1.5 must not hit n = 1, while 1.0 does).
            bool satisfied = (Operand != 'n' || !operands.HasFraction) && Ranges.Any(range =>
            {
                BigInteger value = operands.Value(Operand);
                if (Modulus is BigInteger modulus)
                {
                    // The modulus is applied before the range test, so i % 100 = 12..14 treats 112
                    // as 12.
                    value %= modulus;
                }

                // Both ends are inclusive: 2..4 holds 2, 3 and 4.
                return value >= range.Low && value <= range.High;
            });

            // For != the result is inverted, so the relation holds when the value lies in none of
            // the ranges.
            return satisfied == Equal;
        }
    }

    /// <summary>
    /// and binds tighter than or. Every relation in an inner array must match, and any one array is
    /// enough.
    /// </summary>
    private sealed record Condition(Relation[][] AnyOf)
    {
        /// <summary>A sample satisfies the rule when it satisfies any of these groups.</summary>
        public bool Matches(Operands operands) =>
            AnyOf.Any(all => all.All(relation => relation.Matches(operands)));
    }

    /// <summary>
    /// A readable subset of the TR35 rule notation.
    /// </summary>
    private sealed class RuleParser(string source)
    {
        private readonly string _source = source;
        private int _position;

        /// <summary>
        /// A rule is OR-ed groups (<c>n = 1 or n = 11</c>), and each group may
        /// test several relations at once (<c>v = 0 and i % 10 = 1 and i % 100 != 11</c>).
        /// </summary>
        public Condition Parse()
        {
            var groups = new List<Relation[]>();
            do
            {
                var all = new List<Relation>();
                do
                {
                    all.Add(ParseRelation());
                } while (TryWord("and"));

                groups.Add(all.ToArray());
            } while (TryWord("or"));

            // After the last relation only spaces may remain. Anything else is an error rather
            // than being ignored.
            SkipSpaces();
            if (_position < _source.Length)
            {
                throw Error("text after the rule");
            }

            return new Condition(groups.ToArray());
        }

        private Relation ParseRelation()
        {
            SkipSpaces();
            // At the end of the text the '\0' fallback fails the operand check, so the error
            // reports the end position.
            char operand = _position < _source.Length ? _source[_position] : '\0';
            if ("nivwftce".IndexOf(operand, StringComparison.Ordinal) < 0)
            {
                throw Error("an operand (n, i, v, w, f, t, c or e)");
            }

            _position++;

            BigInteger? modulus = null;
            // Both the symbol % and the word mod introduce a modulus.
            if (TrySymbol("%") || TryWord("mod"))
            {
                modulus = ParseValue();
                // A zero modulus would otherwise fail only later, when value %= modulus divides by
                // zero in Select.
                if (modulus.Value.IsZero)
                {
                    throw Error("a modulus that is not zero");
                }
            }

            bool equal = true;
            if (TrySymbol("!="))
            {
                equal = false;
            }
            else if (!TrySymbol("="))
            {
                throw Error("'=' or '!='");
            }

            var ranges = new List<Range>();
            do
            {
                BigInteger low = ParseValue();
                // A single value is a one-point range: 3 becomes 3..3.
                BigInteger high = TrySymbol("..") ? ParseValue() : low;
                // A descending range such as 4..2 could never hold a value, so it is refused.
                if (high < low)
                {
                    throw Error("a range that does not go up");
                }

                ranges.Add(new Range(low, high));
            } while (TrySymbol(","));

            return new Relation(operand, modulus, equal, ranges.ToArray());
        }

        private BigInteger ParseValue()
        {
            SkipSpaces();
            int start = _position;
            // Only ASCII digits are read: no sign, decimal point or grouping. That is why
            // NumberStyles.None is enough.
            while (_position < _source.Length && char.IsAsciiDigit(_source[_position]))
            {
                _position++;
            }

            if (_position == start)
            {
                throw Error("a number");
            }

            return BigInteger.Parse(_source.AsSpan(start, _position - start), NumberStyles.None, CultureInfo.InvariantCulture);
        }

        private bool TrySymbol(string symbol)
        {
            SkipSpaces();
            if (string.CompareOrdinal(_source, _position, symbol, 0, symbol.Length) != 0)
            {
                return false;
            }

            _position += symbol.Length;
            return true;
        }

        private bool TryWord(string word)
        {
            SkipSpaces();
            int end = _position + word.Length;
            if (string.CompareOrdinal(_source, _position, word, 0, word.Length) != 0 ||
                (end < _source.Length && char.IsAsciiLetter(_source[end])))
            {
                // A word only counts when no letter follows it.
                return false;
            }

            _position = end;
            return true;
        }

        private void SkipSpaces()
        {
            // Only the space character is skipped; a tab is not treated as whitespace.
            while (_position < _source.Length && _source[_position] == ' ')
            {
                _position++;
            }
        }

        /// <summary>
        /// The position is the zero-based index in the rule text where parsing stopped.
        /// </summary>
        private FormatException Error(string expected) =>
            new($"Plural rule \"{_source}\": expected {expected} at {_position}.");
    }
}
