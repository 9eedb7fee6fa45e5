#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlteTor.Localization;

/// <summary>One language: its formatting symbols and its translated words.</summary>
public sealed class Language
{
    /// <summary>The catalog key that gives a language its name, written in that language.</summary>
    public const string NameKey = "locale.name";

    /// <summary>
    /// Every instance, including one made by WithCatalog, must find NameKey in its catalog, or
    /// construction throws FormatException.
    /// </summary>
    private Language(
        string tag, string script, TextDirection direction, Catalog catalog,
        PluralRules plurals, NumberFormat numbers, DateFormat dates, bool pseudo)
    {
        Tag = tag;
        Script = script;
        Direction = direction;
        Catalog = catalog;
        Plurals = plurals;
        Numbers = numbers;
        Dates = dates;
        Pseudo = pseudo;

        // The language's name for itself comes from its own catalog.
        if (!catalog.TryGet(NameKey, out var name)) throw new FormatException($"The {tag} catalog does not name its language ({NameKey}).");
        Name = name;
    }

    /// <summary>The BCP 47 tag the language is known by, for example <c>en</c>, <c>eu</c> or <c>zh-Hans</c>.</summary>
    public string Tag { get; }

    /// <summary>The language's own name for itself, written in that language: <c>English</c>, <c>Euskara</c> or <c>汉语</c>.</summary>
    public string Name { get; }

    /// <summary>The script the words are written in, for example <c>Latn</c> or <c>Hans</c>.</summary>
    public string Script { get; }

    /// <summary>Whether the language reads from left to right or right to left.</summary>
    public TextDirection Direction { get; }

    /// <summary>The language's own translated words.</summary>
    public Catalog Catalog { get; }

    /// <summary>How the language spells its plurals: how many forms a count has and the rule that picks one.</summary>
    public PluralRules Plurals { get; }

    /// <summary>How the language writes its numbers: their digits, grouping and signs.</summary>
    public NumberFormat Numbers { get; }

    /// <summary>How the language writes its dates and times: month names, day periods, the hour cycle and its formats.</summary>
    public DateFormat Dates { get; }

    /// <summary>Whether this is a pseudo-language rather than a real one.</summary>
    public bool Pseudo { get; }

    /// <summary>Reads a language's two files: its catalog of words, and its formatting symbols as JSON.</summary>
    public static Language Load(Stream catalog, Stream localeFile)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(localeFile);
        // The elements read below point into this document, so every value is copied out before
        // the document is disposed.
        using var document = JsonDocument.Parse(localeFile);
        // The catalog is read only after the locale file has parsed and passed its checks, since
        // it is loaded under the tag that file gives.
        return FromLocale(document.RootElement, tag => Catalog.Load(tag, catalog));
    }

    /// <summary>Reads a language's two files from their text, as <see cref="Load(Stream,Stream)"/> does.</summary>
    public static Language Parse(string catalog, string localeFile)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(localeFile);
        using var document = JsonDocument.Parse(localeFile);
        return FromLocale(document.RootElement, tag => Catalog.Parse(tag, catalog));
    }

    /// <summary>The language with another tag and catalog of words.</summary>
    internal Language WithCatalog(string tag, Catalog catalog, bool pseudo) =>
        new(tag, Script, Direction, catalog, Plurals, Numbers, Dates, pseudo);

    private static Language FromLocale(JsonElement root, Func<string, Catalog> readCatalog)
    {
        // An empty tag tells the catch that no tag was read, so its message names no language.
        var tag = "";
        string script;
        TextDirection direction;
        PluralRules plurals;
        NumberSymbols numbers;
        DateSymbols dates;
        try
        {
            tag = RequiredString(root, "tag");
            script = RequiredString(root, "script");
            direction = RequiredString(root, "direction") switch
            {
                "ltr" => TextDirection.LeftToRight,
                "rtl" => TextDirection.RightToLeft,
                var value => throw new FormatException($"'{value}' is not a text direction."),
            };
            plurals = PluralRules.Parse(StringMap(RequiredObject(root, "plurals")));
            numbers = ReadNumbers(RequiredObject(root, "numbers"));
            dates = ReadDates(RequiredObject(root, "dates"));
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // EnumerateArray, GetInt32 and GetString throw InvalidOperationException on a value of
            // the wrong kind. All three caught types are rewrapped with the file named, and the
            // original is kept as the inner exception. Any other exception passes through
            // unchanged.
            var which = tag.Length == 0 ? "The locale file" : $"The {tag} locale file";
            throw new FormatException($"{which}: {exception.Message}", exception);
        }

        // The catalog is read outside the try, so its errors reach the caller without the
        // locale-file prefix.
        return new Language(tag, script, direction, readCatalog(tag), plurals, new NumberFormat(numbers, plurals), new DateFormat(dates, numbers.Digits), pseudo: false);
    }

    private static NumberSymbols ReadNumbers(JsonElement numbers)
    {
        var grouping = RequiredObject(numbers, "grouping");
        // "compact" must be an array; an empty one means no compact patterns.
        var compact = Property(numbers, "compact").EnumerateArray()
            .Select(entry => new CompactPattern(
                Property(entry, "power").GetInt32(),
                Property(entry, "divisor").GetInt32(),
                CheckPlaceholder(StringMap(RequiredObject(entry, "forms")))))
            .ToList();

        // Powers must rise strictly: 3, 6, 9 passes, while a repeated 3 fails.
        for (var position = 1; position < compact.Count; position++)
            if (compact[position].Power <= compact[position - 1].Power) throw new FormatException("The compact patterns must go up by power.");
        // Forms are keyed ordinally, so only a lower-case "other" counts.
        if (compact.Any(pattern => !pattern.Forms.ContainsKey("other"))) throw new FormatException("Every compact pattern needs an 'other' form.");

        return new NumberSymbols(
            NumberSymbols.SplitDigits(RequiredString(numbers, "digits")),
            RequiredString(numbers, "decimal"),
            RequiredString(numbers, "group"),
            Positive(grouping, "primary"),
            Positive(grouping, "secondary"),
            Positive(grouping, "minimum"),
            Signed(RequiredObject(numbers, "decimalPattern")),
            Signed(RequiredObject(numbers, "percentPattern")),
            compact);
    }

    private static DateSymbols ReadDates(JsonElement dates)
    {
        var months = RequiredObject(dates, "months");
        var dayPeriods = RequiredObject(dates, "dayPeriods");
        var time = RequiredObject(dates, "time");

        // Only two tables of time formats exist, so h11 and h12 share the 12-hour one, and h23 and
        // h24 the 24-hour one.
        var hourCycle = RequiredString(dates, "hourCycle") switch
        {
            "h11" or "h12" => HourCycle.H12,
            "h23" or "h24" => HourCycle.H23,
            var value => throw new FormatException($"'{value}' is not an hour cycle."),
        };

        return new DateSymbols(
            hourCycle,
            Months(months, "abbreviated"),
            Months(months, "wide"),
            RequiredString(dayPeriods, "am"),
            RequiredString(dayPeriods, "pm"),
            ByStyle<DateStyle>(RequiredObject(dates, "date")),
            ByStyle<TimeStyle>(time, "h12"),
            ByStyle<TimeStyle>(time, "h23"),
            ByStyle<DateStyle>(RequiredObject(dates, "dateTime")));
    }

    /// <summary>
    /// Every value of the enum needs a pattern, so a missing style fails the load rather than a
    /// later format call.
    /// </summary>
    private static IReadOnlyDictionary<T, string> ByStyle<T>(JsonElement styles) where T : struct, Enum =>
        Enum.GetValues<T>().ToDictionary(style => style, style => RequiredString(styles, StyleNames.Of(style)));

    /// <summary>
    /// Time formats nest one level deeper: each style's object holds one pattern per hour cycle.
    /// </summary>
    private static IReadOnlyDictionary<T, string> ByStyle<T>(JsonElement styles, string cycle) where T : struct, Enum =>
        Enum.GetValues<T>().ToDictionary(style => style, style => RequiredString(RequiredObject(styles, StyleNames.Of(style)), cycle));

    private static string[] Months(JsonElement months, string width)
    {
        var names = Property(months, width).EnumerateArray().Select(name => name.GetString()!).ToArray();
        // Exactly twelve names are needed; a shorter or longer list fails the load.
        if (names.Length != 12) throw new FormatException($"{names.Length} {width} month names instead of 12.");
        return names;
    }

    private static SignedPattern Signed(JsonElement pattern) =>
        new(
            Placeholder(RequiredString(pattern, "positive")),
            Placeholder(RequiredString(pattern, "negative")));

    private static IReadOnlyDictionary<string, string> CheckPlaceholder(IReadOnlyDictionary<string, string> forms)
    {
        foreach (var form in forms.Values) Placeholder(form);
        return forms;
    }

    private static string Placeholder(string pattern)
    {
        // Exactly one {0} is needed: "{0} K" splits into 2 parts, "{0}{0}" into 3, and a pattern
        // without it into 1.
        if (pattern.Split("{0}").Length != 2)
            throw new FormatException($"The pattern \"{pattern}\" needs exactly one {{0}}.");
        return pattern;
    }

    private static Dictionary<string, string> StringMap(JsonElement element) =>
        element.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.GetString()!, StringComparer.Ordinal);

    private static JsonElement Property(JsonElement element, string name)
    {
        // Property names match case-sensitively. A missing one fails with its name only, and the
        // catch adds which file.
        if (!element.TryGetProperty(name, out var value)) throw new FormatException($"'{name}' is missing.");
        return value;
    }

    private static JsonElement RequiredObject(JsonElement element, string name)
    {
        var value = Property(element, name);
        if (value.ValueKind != JsonValueKind.Object) throw new FormatException($"'{name}' must be an object.");
        return value;
    }

    private static string RequiredString(JsonElement element, string name)
    {
        var value = Property(element, name);
        if (value.ValueKind != JsonValueKind.String) throw new FormatException($"'{name}' must be a string.");
        return value.GetString()!;
    }

    private static int Positive(JsonElement element, string name)
    {
        var value = Property(element, name);
        // TryGetInt32 fails on fractions such as 2.5 and on values beyond Int32, so those fail
        // along with zero and negatives.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number <= 0)
            throw new FormatException($"'{name}' must be a positive integer.");
        return number;
    }
}
