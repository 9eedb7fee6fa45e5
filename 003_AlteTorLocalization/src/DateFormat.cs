using System.Globalization;
using System.Text;

namespace AlteTor.Localization;

/// <summary>
/// Formats instants the way the locale's symbols say: the date one way,
/// the time another, the two together as the locale wants them, in the
/// zone and the cycle the person asked for.
///
/// <para>
/// The patterns are a subset of CLDR's: <c>y M d H h K k m s a</c>.
/// Numbers are written with the locale's own digits.
/// </para>
/// </summary>
public sealed class DateFormat
{
    private readonly DateSymbols _symbols;
    // The locale's ten digits, zero first.
    private readonly string[] _digits;

    // Every pattern compiled into literals and fields once, then reused.
    private readonly Dictionary<string, IReadOnlyList<Field>> _parsed
        = new(StringComparer.Ordinal);

    internal DateFormat(DateSymbols symbols, string[] digits)
    {
        _symbols = symbols;
        _digits = digits;

        // Every pattern is compiled here, so a bad one throws at construction, not on first use.
        // Render finds the compiled form by the pattern string itself; a pattern shared by two
        // styles is compiled once.
        var patterns = new List<string>();
        patterns.AddRange(symbols.Date.Values);
        patterns.AddRange(symbols.TimeH12.Values);
        patterns.AddRange(symbols.TimeH23.Values);
        foreach (var pattern in patterns)
        {
            _parsed[pattern] = Parse(pattern);
        }

        // Date-time patterns are plain templates filled by Replace, not compiled, so only the two
        // placeholders are checked.
        foreach (var dateTime in symbols.DateTime.Values)
        {
            if (!dateTime.Contains("{0}", StringComparison.Ordinal)
                || !dateTime.Contains("{1}", StringComparison.Ordinal))
            {
                throw new FormatException(
                    $"The date-time pattern \"{dateTime}\" needs {{0}} and {{1}}.");
            }
        }
    }

    /// <summary>
    /// The cycle this locale's time is written in by default; a display
    /// may ask for the other.
    /// </summary>
    public HourCycle HourCycle => _symbols.HourCycle;

    /// <summary>
    /// An instant, in the display's zone and cycle.
    /// </summary>
    /// <param name="instant">The instant to present. It keeps its own offset until it is converted.</param>
    /// <param name="display">The zone to present it in, and an optional cycle.</param>
    /// <param name="date">How the date comes out. Omit for a time on its own.</param>
    /// <param name="time">How the time comes out. Omit for a date on its own.</param>
    public string Format(DateTimeOffset instant, DateDisplay display,
        DateStyle? date, TimeStyle? time)
    {
        ArgumentNullException.ThrowIfNull(display);
        // Converting first makes every field read in the person's zone: 23:30 UTC shown in a UTC+2
        // zone is 01:30 on the next day.
        return Format(TimeZoneInfo.ConvertTime(instant, display.TimeZone),
            date, time, display.HourCycle);
    }

    /// <summary>
    /// An instant that is already in the zone it should be read in.
    /// </summary>
    /// <param name="local">The instant, already converted. Its offset is what its fields read as.</param>
    /// <param name="date">How the date comes out. Omit for a time on its own.</param>
    /// <param name="time">How the time comes out. Omit for a date on its own.</param>
    /// <param name="hourCycle">
    /// The cycle to render the time with. <c>null</c> keeps the locale's.
    /// Only the time is affected; the date patterns never carry one.
    /// </param>
    public string Format(DateTimeOffset local, DateStyle? date, TimeStyle? time,
        HourCycle? hourCycle = null)
    {
        if (date == null && time == null)
        {
            throw new ArgumentException("A date style, a time style or both are needed.");
        }

        var dateText = date == null ? null : Render(_symbols.Date[date.Value], local);
        var timeText = time == null
            ? null
            : Render(((hourCycle ?? HourCycle) == HourCycle.H12 ? _symbols.TimeH12 : _symbols.TimeH23)[time.Value],
                local);
        if (dateText == null)
        {
            return timeText!;
        }
        if (timeText == null)
        {
            return dateText;
        }

        // The date style picks the joining pattern; {1} takes the date and {0} the time.
        return _symbols.DateTime[date!.Value]
            .Replace("{1}", dateText, StringComparison.Ordinal)
            .Replace("{0}", timeText, StringComparison.Ordinal);
    }

    private string Render(string pattern, DateTimeOffset local)
    {
        var text = new StringBuilder();
        foreach (var field in _parsed[pattern])
        {
            switch (field.Letter)
            {
                // A zero letter marks a literal run; Flush builds these.
                case '\0':
                    text.Append(field.Literal);
                    break;
                case 'y':
                    // Two 'y's trim the century; any other width keeps
                    // it whole.
                    AppendNumber(text, field.Width == 2 ? local.Year % 100 : local.Year, field.Width);
                    break;
                case 'M':
                    if (field.Width >= 3)
                    {
                        // Three letters is the abbreviation, four or
                        // more the full month's name.
                        var names = field.Width == 3 ? _symbols.AbbreviatedMonths : _symbols.WideMonths;
                        // Month is 1 to 12, so both name lists need twelve entries, January first.
                        text.Append(names[local.Month - 1]);
                    }
                    else
                    {
                        AppendNumber(text, local.Month, field.Width);
                    }
                    break;
                case 'd':
                    AppendNumber(text, local.Day, field.Width);
                    break;
                case 'H':
                    AppendNumber(text, local.Hour, field.Width);
                    break;
                case 'h':
                    // Hour 0 shows as 12, 13 as 1, 12 as 12. K below gives 0 to 11, and k shows
                    // midnight as 24.
                    AppendNumber(text, local.Hour % 12 == 0 ? 12 : local.Hour % 12, field.Width);
                    break;
                case 'K':
                    AppendNumber(text, local.Hour % 12, field.Width);
                    break;
                case 'k':
                    AppendNumber(text, local.Hour == 0 ? 24 : local.Hour, field.Width);
                    break;
                case 'm':
                    AppendNumber(text, local.Minute, field.Width);
                    break;
                case 's':
                    AppendNumber(text, local.Second, field.Width);
                    break;
                case 'a':
                    // Hours 0 to 11 take Am; 12 to 23 take Pm.
                    text.Append(local.Hour < 12 ? _symbols.Am : _symbols.Pm);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Unknown date field {field.Letter}.");
            }
        }
        return text.ToString();
    }

    private void AppendNumber(StringBuilder text, int value, int width)
    {
        // Invariant digits are mapped one by one into the locale's; every value here is
        // non-negative, so each char is 0 to 9. Width only pads with the locale's zero and never
        // cuts a longer number.
        var digits = value.ToString(CultureInfo.InvariantCulture);
        for (var pad = digits.Length; pad < width; pad++)
        {
            text.Append(_digits[0]);
        }
        foreach (var digit in digits)
        {
            text.Append(_digits[digit - '0']);
        }
    }

    // --- Pattern compilation ----------------------------------------

    private readonly record struct Field(char Letter, int Width, string? Literal);

    private static List<Field> Parse(string pattern)
    {
        var fields = new List<Field>();
        var literal = new StringBuilder();
        var at = 0;

        while (at < pattern.Length)
        {
            var ch = pattern[at];
            // "h 'o''clock'" yields the literal "o'clock"; letters inside quotes are never fields.
            if (ch == '\'')
            {
                // '' is a quote; 'text' keeps whatever is inside, quote
                // letters and all.
                if (at + 1 < pattern.Length && pattern[at + 1] == '\'')
                {
                    literal.Append('\'');
                    at += 2;
                    continue;
                }
                at++;
                while (true)
                {
                    if (at >= pattern.Length)
                    {
                        throw new FormatException(
                            $"Date pattern \"{pattern}\": an unclosed quote.");
                    }
                    if (pattern[at] == '\'')
                    {
                        if (at + 1 < pattern.Length && pattern[at + 1] == '\'')
                        {
                            literal.Append('\'');
                            at += 2;
                            continue;
                        }
                        at++;
                        break;
                    }
                    literal.Append(pattern[at]);
                    at++;
                }
                continue;
            }
            // Only ASCII letters are fields; punctuation, spaces and other letters stay literal.
            // An unsupported letter such as E fails here instead of printing as-is.
            if (char.IsAsciiLetter(ch))
            {
                if ("yMdHhKkmsa".IndexOf(ch, StringComparison.Ordinal) < 0)
                {
                    throw new FormatException(
                        $"Date pattern \"{pattern}\": the field '{ch}' is not one the client formats.");
                }
                // A run of one letter is one field whose width is the run's length: MMMM is M of
                // width 4.
                var start = at;
                while (at < pattern.Length && pattern[at] == ch) at++;
                // Flushing first keeps the literal text before the field in order.
                Flush(fields, literal);
                fields.Add(new Field(ch, at - start, null));
                continue;
            }
            literal.Append(ch);
            at++;
        }
        Flush(fields, literal);
        return fields;
    }

    private static void Flush(List<Field> fields, StringBuilder literal)
    {
        if (literal.Length > 0)
        {
            fields.Add(new Field((char)0, 0, literal.ToString()));
            literal.Clear();
        }
    }
}

/// <summary>The spellings written out, shared by the two classes that need them.</summary>
internal static class StyleNames
{
    /// <summary>
    /// The member's name in lower case; Parse matches only that exact spelling and gives null for
    /// anything else.
    /// </summary>
    public static string Of<T>(T style) where T : struct, Enum
        => style.ToString().ToLowerInvariant();

    public static T? Parse<T>(string name) where T : struct, Enum
    {
        foreach (var style in Enum.GetValues<T>())
        {
            if (string.Equals(Of(style), name, StringComparison.Ordinal))
            {
                return style;
            }
        }
        return null;
    }
}
