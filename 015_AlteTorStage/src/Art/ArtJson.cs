/*
 * Static checks that read required values out of parsed JSON and turn any missing, wrongly typed
 * or out-of-range value into a FormatException naming the dotted path the caller passes, such as
 * "name.radius". Each reader either returns the checked value or throws the exception built by
 * Invalid.
 */
using System.Globalization;
using System.Text.Json;
using AlteTor.Stage.Placeholder;

namespace AlteTor.Stage.Art;

/// <summary>
/// The catalogue's shared JSON shape rules (design.md §25.8): an object where one is
/// expected, a <c>#RRGGBB</c> hex colour, numbers inside their range, no clamp. Parsing
/// uses the invariant culture.
/// </summary>
internal static class ArtJson
{
    public static JsonElement Object(JsonElement parent, string name, string path)
    {
        // The parent kind is tested first because TryGetProperty throws when called on an element
        // that is not an object.
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(name, out JsonElement element)
            || element.ValueKind != JsonValueKind.Object)
        {
            throw Invalid(path);
        }

        return element;
    }

    public static string String(JsonElement entry, string name, string path)
    {
        return !entry.TryGetProperty(name, out JsonElement element)
            || element.ValueKind != JsonValueKind.String
                ? throw Invalid(path)
                : element.GetString()!;
    }

    public static double Number(JsonElement entry, string name, string path, double min, double max)
    {
        // Both bounds are inclusive and nothing is clamped: metallic 1.2 against [0, 1] throws.
        return entry.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.GetDouble() is double value
            && value >= min
            && value <= max
                ? value
                : throw Invalid(path);
    }

    public static bool Boolean(JsonElement entry, string name, string path, bool? fallback = null)
    {
        if (!entry.TryGetProperty(name, out JsonElement element))
        {
            // A null fallback makes the property required; a present but non-boolean value throws
            // even when a fallback is given.
            return fallback ?? throw Invalid(path);
        }

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid(path),
        };
    }

    public static Rgb Color(string text, string path)
    {
        // Accepts exactly '#' plus six hex digits, so "#ff8000" yields 0xFF8000; a sign or spaces
        // fail the hex parse.
        return text.Length != 7
            || text[0] != '#'
            || !int.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb)
                ? throw Invalid(path)
                : Rgb.Hex(rgb);
    }

    public static JsonDocument Document(string json, string file)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            // The parser's exception stays attached as the inner exception.
            throw new FormatException($"{file}: not JSON ({exception.Message})", exception);
        }
    }

    public static FormatException Invalid(string path)
    {
        return new FormatException(path + " is missing or out of range");
    }
}
