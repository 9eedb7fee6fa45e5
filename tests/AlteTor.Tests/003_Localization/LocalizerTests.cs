/*
 * Exercises the localizer and the English locale data it uses. It covers texts with arguments, the
 * key fallback and the missing-key callback, number, date and plural formatting, the pseudo
 * language and TextFit ellipsizing. It also checks that LocaleChanged is raised when the locale or
 * the date display changes and that later texts follow the change.
 */
using AlteTor.Localization;
using Xunit;

namespace AlteTor.Tests.Localization;

public sealed class LocalizerTests
{
    /// <summary>
    /// A fixed two-hour offset with no daylight rules, so the date results do not depend on the
    /// machine's zone.
    /// </summary>
    private static readonly TimeZoneInfo PlusTwo =
        TimeZoneInfo.CreateCustomTimeZone("Test+2", TimeSpan.FromHours(2), "Test+2", "Test+2");

    private static Language English => Languages.Embedded().First(language => language.Tag == "en");

    [Fact]
    public void A_message_shows_in_English_with_its_arguments_and_a_missing_key_is_reported()
    {
        List<string> missing = [];
        // Dates are shown in UTC here, and the callback collects each missing key.
        var localizer = new Localizer(Languages.Embedded(), "en", missing.Add, DateDisplay.Utc);

        Assert.Equal("English", localizer.NameOf("en"));
        Assert.Equal("Version 1.2.3", localizer.Text(L.App.Version("1.2.3")));
        Assert.Equal("Ctrl+W is already used by Close tab.",
            localizer.Text(L.Panels.Settings.Controls.Conflict("Ctrl+W", "Close tab")));
        // An unknown key comes back as its own text and is reported once through the callback.
        Assert.Equal("no.such.key", localizer.Text(new Msg("no.such.key")));
        Assert.Equal(["no.such.key"], missing);
    }

    [Fact]
    public void Numbers_dates_and_plurals_follow_the_English_locale_data()
    {
        var en = English;
        // Digits are grouped in threes with commas, and the three given fraction digits are kept.
        Assert.Equal("1,234,567.891", en.Numbers.Decimal(1234567.891));
        // The shortest round-trip digits of 1.005 round half up.
        Assert.Equal("1.01", en.Numbers.Decimal(1.005, 2));
        Assert.Equal("2.50", en.Numbers.Fixed(2.5, 2));
        // 0.642 is shown as 64 with no fraction digits.
        Assert.Equal("64%", en.Numbers.Percent(0.642));
        // 999,500 rounds to 1,000 thousand, so it moves up to the next unit and shows as 1M rather
        // than 1000K.
        Assert.Equal("1M", en.Numbers.Compact(999_500));
        Assert.True(en.Numbers.TryParse("-1,234.5", out var parsed));
        Assert.Equal(-1234.5, parsed);
        // A group of two digits after the separator is misplaced grouping, so parsing fails.
        Assert.False(en.Numbers.TryParse("12,34", out _));

        var instant = new DateTimeOffset(2025, 3, 4, 23, 5, 9, TimeSpan.Zero);
        // 23:05:09 UTC is 01:05 the next day at +2, so the date moves too, and the default 12-hour
        // clock shows AM.
        Assert.Equal("Mar 5, 2025, 1:05 AM", en.Dates.Format(instant, new DateDisplay(PlusTwo), DateStyle.Medium, TimeStyle.Short));
        // H23 gives a zero-padded 24-hour clock, and a null date style prints the time alone.
        Assert.Equal("01:05:09", en.Dates.Format(instant, new DateDisplay(PlusTwo, HourCycle.H23), null, TimeStyle.Medium));

        Assert.Equal(["one", "other"], en.Plurals.Categories);
        Assert.Equal("one", en.Plurals.Select(1));
        // 1.5 has a fraction, so it falls to other.
        Assert.Equal("other", en.Plurals.Select(1.5));
        // This localizer shows dates at +2, so Until below prints the shifted day.
        var localizer = new Localizer(Languages.Embedded(), "en", _ => { }, new DateDisplay(PlusTwo));
        Assert.Equal("1 second", localizer.Text(L.Time.Duration.Seconds(1)));
        Assert.Equal("3 minutes ago", localizer.Text(L.Time.Relative.MinutesAgo(3)));
        Assert.Equal("Premium until Mar 5, 2025", localizer.Text(L.Premium.Badge.Until(instant)));
    }

    [Fact]
    public void The_pseudo_language_accents_and_lengthens_texts_and_TextFit_cuts_whole_characters()
    {
        var pseudo = Languages.Pseudo(English);
        var localizer = new Localizer([.. Languages.Embedded(), pseudo], Languages.PseudoTag, _ => { });

        // Pseudo text accents the letters, adds filler and brackets the whole, while the argument
        // passes through unchanged.
        Assert.Equal("⟦Véŕšîöñ 1.2.3 ļöŕ⟧", localizer.Text(L.App.Version("1.2.3")));
        // Shipped leaves the pseudo language out even when it is the active locale.
        Assert.Equal(["en"], localizer.Shipped.Select(language => language.Tag));

        // The measure counts UTF-16 units, and the ellipsis counts within the limit: four letters
        // plus the ellipsis make 5.
        Assert.Equal("Hell…", TextFit.Ellipsize("Hello world", 5, text => text.Length));
        // A base letter and its combining accent stay together.
        Assert.Equal("e\u0301…", TextFit.Ellipsize("e\u0301e\u0301e\u0301", 4, text => text.Length));
        // With a width of zero only the ellipsis is returned.
        Assert.Equal("…", TextFit.Ellipsize("Hello", 0, text => text.Length));
    }

    [Fact]
    public void Changing_the_locale_or_the_dates_raises_LocaleChanged_and_later_texts_follow()
    {
        var localizer = new Localizer([.. Languages.Embedded(), Languages.Pseudo(English)], "en", _ => { });
        var raised = 0;
        localizer.LocaleChanged += () => raised++;
        var instant = new DateTimeOffset(2025, 3, 4, 23, 5, 0, TimeSpan.Zero);

        localizer.SetLocale("en-XA");
        localizer.SetLocale("en-XA");
        // Setting the locale it already has raises nothing, so the two calls raise once.
        Assert.Equal(1, raised);
        Assert.StartsWith("⟦Ŕéţŕý", localizer.Text(L.Common.Retry));

        localizer.SetLocale("en");
        localizer.SetDates(new DateDisplay(PlusTwo, HourCycle.H23));
        // Switching back to en and then setting new dates raise one each, three in all.
        Assert.Equal(3, raised);
        Assert.Equal("01:05", localizer.Text(L.StatusBar.Real(instant)));
        // TextInUtc ignores the display zone and shows 23:05 instead of 01:05.
        Assert.Equal("23:05", localizer.TextInUtc(L.StatusBar.Real(instant)));
        // A tag with no loaded language throws rather than falling back to another language.
        Assert.Throws<ArgumentException>(() => localizer.SetLocale("fr"));
    }
}
