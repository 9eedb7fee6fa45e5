using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlteTor.App.Harness;

/// <summary>
/// Writes indented JSON with plain line endings and a closing newline.
/// </summary>
internal static class HandJson
{
    /// <summary>The text the given writing lays down.</summary>
    public static string Write(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The inner block ends before the stream is read, so disposing the writer flushes its
        // bytes first.
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            write(json);
        }

        // This makes the record the same bytes on every platform.
        return Encoding.UTF8.GetString(stream.ToArray()).ReplaceLineEndings("\n") + "\n";
    }
}
