using System.Text;
using System.Text.Json;

namespace AlteTor.UpdateKit;

/// <summary>What the feed said of a version when it was installed, kept beside it as
/// <see cref="InstallLayout.ReleaseName"/>.</summary>
public sealed record ReleaseNotes(string Version, string Notes, DateTimeOffset PublishedAt)
{
    /// <summary>Compact JSON: <c>{"version", "notes", "publishedAt"}</c>, the time in ISO 8601.</summary>
    public string ToJson()
    {
        using MemoryStream output = new();
        using (Utf8JsonWriter json = new(output))
        {
            json.WriteStartObject();
            json.WriteString("version", Version);
            json.WriteString("notes", Notes);
            json.WriteString("publishedAt", PublishedAt);
            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(output.ToArray());
    }
}
