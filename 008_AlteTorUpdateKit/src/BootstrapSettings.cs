/*
 * Keeps the bootstrapper's locale and instance pipe in a small JSON object. Reading never throws
 * for bad content: a missing file, an I/O or access error, malformed JSON, a non-object root or an
 * unsuitable value all fall back to null fields. Save writes the JSON to a '.tmp' sibling first
 * and then moves it onto the settings path.
 */
namespace AlteTor.UpdateKit
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.Json;

    /// <summary>The bootstrapper's own settings.</summary>
    public sealed record BootstrapSettings(string? Locale, string? InstancePipe)
    {
        public string ToJson()
        {
            using MemoryStream stream = new();
            // The writer is disposed before ToArray so that its buffered bytes are flushed into
            // the stream. Reading the stream any earlier could return incomplete JSON.
            using (Utf8JsonWriter writer = new(stream))
            {
                writer.WriteStartObject();
                // Null fields are left out rather than written as JSON null. Parse treats a
                // missing property the same way.
                if (Locale != null) writer.WriteString("locale", Locale);
                if (InstancePipe != null) writer.WriteString("instancePipe", InstancePipe);
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static BootstrapSettings Parse(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                JsonElement root = document.RootElement;
                // A valid document whose root is not an object, such as '[]' or '5', yields empty
                // settings, just as malformed text does.
                return root.ValueKind == JsonValueKind.Object
                    ? new BootstrapSettings(Text(root, "locale"), Text(root, "instancePipe"))
                    : new BootstrapSettings(null, null);
            }
            catch (JsonException)
            {
                return new BootstrapSettings(null, null);
            }
        }

        public static BootstrapSettings Load(InstallLayout layout, IInstallFiles files)
        {
            ArgumentNullException.ThrowIfNull(layout);
            ArgumentNullException.ThrowIfNull(files);
            try
            {
                return files.Exists(layout.BootstrapSettings)
                    ? Parse(files.ReadText(layout.BootstrapSettings))
                    : new BootstrapSettings(null, null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new BootstrapSettings(null, null);
            }
        }

        public void Save(InstallLayout layout, IInstallFiles files)
        {
            ArgumentNullException.ThrowIfNull(layout);
            ArgumentNullException.ThrowIfNull(files);
            string temporary = layout.BootstrapSettings + ".tmp";
            files.CreateFolder(layout.Root);
            files.WriteFlushed(temporary, ToJson());
            // The real settings path is only touched once the full content already exists in the
            // temporary file.
            files.Move(temporary, layout.BootstrapSettings);
        }

        // A string value that is empty or longer than 128 characters counts as absent.
        private static string? Text(JsonElement root, string name)
            => root.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.String
               && element.GetString() is { Length: > 0 and <= 128 } text
                ? text
                : null;
    }
}
