using System.Text.Json;
using AlteTor.App.Diagnostics;
using AlteTor.Core;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// What a reply to a case reads from the facts its client sent: the sender's language (a template's
/// locale), the game version (for the <see cref="ReplyComposer.VersionPlaceholder"/>), and the facts
/// themselves, indented for reading.
/// </summary>
public sealed record CaseFacts(string? ReplyLocale, string? GameVersion, string Readable)
{
    /// <summary>The sender's language, or the default one when the case names none.</summary>
    public string ReplyLocale { get; } = ReplyLocale ?? Locales.Default;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The facts of a case's technical data; text that is not JSON is shown as it came.</summary>
    public static CaseFacts Of(string? technicalData)
    {
        if (string.IsNullOrWhiteSpace(technicalData)) return new(null, null, "");
        try
        {
            using var facts = JsonDocument.Parse(technicalData);
            var game = facts.RootElement.ValueKind == JsonValueKind.Object && facts.RootElement.TryGetProperty("game", out var found) ? found : default;
            string? Text(string name) => game.ValueKind == JsonValueKind.Object ? JsonFields.Text(game, name) : null;
            var language = Text("language");
            return new(language is null ? null : Locales.Match([language]),
                Text("version"), JsonSerializer.Serialize(facts.RootElement, Indented));
        }
        catch (JsonException)
        {
            return new(null, null, technicalData);
        }
    }
}
