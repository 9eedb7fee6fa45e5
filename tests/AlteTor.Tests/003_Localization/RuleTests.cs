/*
 * Checks the message pattern parser and the plural rules. An exact =N branch wins over the plural
 * categories. A # prints the number with locale grouping, while a quoted '#' prints literally.
 * Malformed patterns and rules throw FormatException when parsed, and missing or mistyped
 * arguments throw ArgumentException when formatted.
 */
using AlteTor.Localization;
using Xunit;

namespace AlteTor.Tests.Localization;

public sealed class RuleTests
{
    private static Language English => Languages.Embedded().First(language => language.Tag == "en");

    [Fact]
    public void A_plural_picks_an_exact_branch_first_and_a_broken_or_unfilled_pattern_fails()
    {
        var pattern = MessagePattern.Parse("{n, plural, =0 {none} one {# '#'item} other {# items}}");
        // =0 is tried before the category that English would give 0, which is other.
        Assert.Equal("none", pattern.Format(English, [new MsgArg("n", 0)]));
        Assert.Equal("1 #item", pattern.Format(English, [new MsgArg("n", 1)]));
        Assert.Equal("1,500 items", pattern.Format(English, [new MsgArg("n", 1500)]));

        // Each of these is refused while parsing: a plural with no other branch, a stray closing
        // brace, a date argument with this style, and a select.
        Assert.Throws<FormatException>(() => MessagePattern.Parse("{n, plural, one {# item}}"));
        Assert.Throws<FormatException>(() => MessagePattern.Parse("a } b"));
        Assert.Throws<FormatException>(() => MessagePattern.Parse("{at, date, full}"));
        Assert.Throws<FormatException>(() => MessagePattern.Parse("{n, select, a {x} other {y}}"));
        // The named argument must be present, and a plural needs a number, not a string.
        Assert.Throws<ArgumentException>(() => pattern.Format(English, [new MsgArg("count", 1)]));
        Assert.Throws<ArgumentException>(() => pattern.Format(English, [new MsgArg("n", "one")]));
    }

    [Fact]
    public void Plural_rules_match_by_their_operands_and_refuse_malformed_rules()
    {
        // The rules use CLDR operands, where i is the integer part and v the number of visible
        // fraction digits, and other is appended last for numbers no rule matches.
        var rules = PluralRules.Parse(new Dictionary<string, string>
        {
            ["one"] = "v = 0 and i % 10 = 1 and i % 100 != 11",
            ["few"] = "v = 0 and i % 10 = 2..4 and i % 100 != 12..14",
        });
        Assert.Equal(["one", "few", "other"], rules.Categories);
        // 21 has i % 10 = 1 and i % 100 = 21, so it is one, while 11 fails the i % 100 != 11
        // guard.
        Assert.Equal("one", rules.Select(21));
        Assert.Equal("other", rules.Select(11));
        // 103 has i % 10 = 3 and i % 100 = 3, outside 12..14, so it is few, while 113 hits the
        // 12..14 exclusion.
        Assert.Equal("few", rules.Select(103));
        Assert.Equal("other", rules.Select(113));
        // 2.5 has v = 1, so both rules fail.
        Assert.Equal("other", rules.Select(2.5));

        // Refused: a rule for other itself, a descending range, modulo zero, a trailing token and
        // an unknown operand.
        Assert.Throws<FormatException>(() => PluralRules.Parse(new Dictionary<string, string> { ["other"] = "n = 1" }));
        Assert.Throws<FormatException>(() => PluralRules.Parse(new Dictionary<string, string> { ["one"] = "n = 4..2" }));
        Assert.Throws<FormatException>(() => PluralRules.Parse(new Dictionary<string, string> { ["one"] = "i % 0 = 1" }));
        Assert.Throws<FormatException>(() => PluralRules.Parse(new Dictionary<string, string> { ["one"] = "n = 1 n" }));
        Assert.Throws<FormatException>(() => PluralRules.Parse(new Dictionary<string, string> { ["one"] = "x = 1" }));
    }
}
