using System.Text.Json;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// What a reply to a case reads from the facts its client sent: the sender's language (a template's
/// locale), the game version (for the <see cref="ReplyComposer.VersionPlaceholder"/>), and the facts
/// themselves, indented for reading.
/// </summary>
public sealed record CaseFacts(string? ReplyLocale, string? GameVersion, string Readable)
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The facts of a case's technical data; text that is not JSON is shown as it came.</summary>
    public static CaseFacts Of(string? technicalData)
    {
        if (string.IsNullOrWhiteSpace(technicalData)) return new(null, null, "");
        try
        {
            using var facts = JsonDocument.Parse(technicalData);
            var game = facts.RootElement.ValueKind == JsonValueKind.Object && facts.RootElement.TryGetProperty("game", out var found) ? found : default;
            string? Text(string name) => game.ValueKind == JsonValueKind.Object && game.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var language = Text("language");
            return new(language is null ? null : language.StartsWith("pt", StringComparison.OrdinalIgnoreCase) ? "pt-BR" : "en",
                Text("version"), JsonSerializer.Serialize(facts.RootElement, Indented));
        }
        catch (JsonException)
        {
            return new(null, null, technicalData);
        }
    }
}
