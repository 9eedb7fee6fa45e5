using System.Text;
using System.Text.Json;

namespace AlteTor.UpdateKit;

/// The live pointer record: the running version and, when there is one, the previous version.
public sealed record CurrentPointer(string Version, string? Previous)
{
    /// Encodes the pointer in its one-file form: compact JSON with the previous member absent when
    /// there is none.
    public string ToJson()
    {
        using MemoryStream output = new();
        // The inner block disposes the writer, flushing its buffer into the stream before ToArray
        // reads it.
        using (Utf8JsonWriter json = new(output))
        {
            json.WriteStartObject();
            json.WriteString("version", Version);
            // Written absent rather than as null, because Parse refuses a null previous.
            if (Previous != null)
            {
                json.WriteString("previous", Previous);
            }

            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(output.ToArray());
    }

    public string Version { get; init; } = Version;
    /// The previous version, or null when there is none.
    public string? Previous { get; init; } = Previous;

    /// Reads a pointer; null when the JSON is unusable, so a damaged pointer is a clean "no answer"
    /// rather than an exception. Both names are checked as version directory names.
    public static CurrentPointer? Parse(string text)
    {
        // Only null text throws; every other unusable input returns null.
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            // A missing, non-string or rejected version voids the whole record. IsVersion catches
            // only ArgumentException, so other exceptions from the check propagate.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out JsonElement version) ||
                version.ValueKind != JsonValueKind.String || !IsVersion(version.GetString()))
            {
                return null;
            }

            string? previous = null;
            // A present previous that is null or rejected voids the whole record rather than being
            // dropped.
            if (root.TryGetProperty("previous", out JsonElement field))
            {
                if (field.ValueKind != JsonValueKind.String || !IsVersion(field.GetString()))
                {
                    return null;
                }

                previous = field.GetString();
            }

            return new CurrentPointer(version.GetString()!, previous);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static bool IsVersion(string? text)
    {
        try
        {
            InstallLayout.CheckVersion(text);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
