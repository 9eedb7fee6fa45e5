using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlteTor.Stage.Art;

/// <summary>
/// The hashes the baked impostor sheets were drawn from: for each asset, the SHA-256 of the source file its sheet
/// was drawn from.
/// </summary>
public static class ImpostorStamp
{
    // The baker's description, written into the file's "$description" property.
    private static readonly string Description =
        string.Create(CultureInfo.InvariantCulture,
                      $"Written by the game's impostor baker (bun scripts/client/run.ts --bake-impostors; docs/client/art-pipeline.md): the sheet of each asset, {8} × {8} frames of {64} px, and the SHA-256 of the file it was drawn from.");

    public static string Write(IReadOnlyDictionary<string, string> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        using var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteString("$description", Description);
            // These must agree with the 8 × 8 frames of 64 px stated in Description.
            json.WriteNumber("grid", 8);
            json.WriteNumber("frame", 64);

            json.WriteStartObject("sources");
            // Ordinal key order makes the same sources always produce the same bytes, whatever the
            // dictionary's order or the culture.
            foreach (var (id, hash) in sources.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                json.WriteString(id, hash);
            }

            json.WriteEndObject();
            json.WriteEndObject();
        }

        // Runs after the writer is disposed and flushed; newlines become \n so the output matches
        // on every platform.
        var text = Encoding.UTF8.GetString(buffer.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal);
        return text + "\n";
    }

    /// <summary>
    /// The committed source map: every <c>sources</c> property must be a string.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string json)
    {
        using var document = ArtJson.Document(json, "impostors.json");
        var sources = ArtJson.Object(document.RootElement, "sources", "sources");
        return sources.EnumerateObject()
                      .ToImmutableSortedDictionary(
                          entry => entry.Name,
                          entry => ArtJson.String(sources, entry.Name, $"sources.{entry.Name}"),
                          StringComparer.Ordinal);
    }
}
