using System.Globalization;
using System.Text.Json;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// Reads of a <see cref="JsonElement"/> field that accept a lenient value instead of
/// refusing the whole document: a string where a number belongs yields null.
/// </summary>
internal static class JsonFields
{
    // Three fractional digits, the form the records are written in.
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>
    /// Null, a number or a missing field all give null.
    /// </summary>
    public static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    /// <summary>
    /// TryGetInt32 fails for fractions or values outside int, so 3.5 or 3000000000 give null.
    /// </summary>
    public static int? Number(JsonElement root, string name)
        => root.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value)
            ? value
            : null;

    /// <summary>Parses the invariant "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" form the records are written in.</summary>
    public static DateTimeOffset? Time(JsonElement root, string name)
        => Text(root, name) is { } text && Parse(text) is { } parsed ? parsed : null;

    /// <summary>The invariant "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" form the records are written in.</summary>
    public static DateTimeOffset? Parse(ReadOnlySpan<char> text)
        => DateTimeOffset.TryParseExact(text, TimeFormat.AsSpan(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;

    /// <summary>
    /// Converted to UTC first, so the 'Z' is true. "fff" truncates sub-millisecond ticks, so Parse
    /// returns the time to the millisecond.
    /// </summary>
    public static string Format(DateTimeOffset time) => time.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
}
