using System.Text.Json;

namespace AlteTor.Localization;

/// <summary>
/// The messages of one language, read from a catalogue file.
/// </summary>
public sealed class Catalog
{
    private readonly Dictionary<string, string> _messages;

    private Catalog(string locale, Dictionary<string, string> messages)
    {
        Locale = locale;
        _messages = messages;
    }

    /// <summary>The BCP 47 tag of this catalogue.</summary>
    public string Locale { get; }

    /// <summary>Every message of this catalogue, keyed by its dotted key.</summary>
    public IReadOnlyDictionary<string, string> Messages => _messages;

    /// <summary>
    /// Finds a message the runtime understands. The server may have
    /// sent keys this client does not know.
    /// </summary>
    public bool TryGet(string key, out string message)
        => _messages.TryGetValue(key, out message!);

    internal static Catalog FromMessages(string locale, Dictionary<string, string> messages)
        => new Catalog(locale, messages);

    /// <summary>Reads a catalogue. Nested objects become dotted keys.</summary>
    public static Catalog Parse(string locale, string json)
    {
        // The document is disposed on return, so FromDocument must copy every value out with
        // GetString first; the returned catalogue keeps nothing from it.
        using var document = JsonDocument.Parse(json);
        return FromDocument(locale, document);
    }

    /// <summary>The same, from a stream.</summary>
    public static Catalog Load(string locale, Stream json)
    {
        using var document = JsonDocument.Parse(json);
        return FromDocument(locale, document);
    }

    private static Catalog FromDocument(string locale, JsonDocument document)
    {
        // Ordinal: "a.b" and "a.B" are different keys, not one message
        // written twice.
        var messages = new Dictionary<string, string>(StringComparer.Ordinal);
        // EnumerateObject would throw InvalidOperationException on an array or a string root; this
        // reports it as a FormatException that names the locale.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException(
                $"The {locale} catalog must be a JSON object.");
        }
        Flatten(locale, document.RootElement, "", messages);
        return new Catalog(locale, messages);
    }

    private static void Flatten(string locale, JsonElement node, string prefix,
        Dictionary<string, string> messages)
    {
        foreach (var property in node.EnumerateObject())
        {
            // {"menu":{"open":"Open"}} yields the key "menu.open"; top-level names keep no leading
            // dot.
            var key = prefix.Length == 0 ? property.Name : prefix + "." + property.Name;
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(locale, property.Value, key, messages);
                    break;
                case JsonValueKind.String:
                    // Assignment rather than Add, so a repeated key, or a literal "a.b" beside a
                    // nested a → b, keeps the last value read instead of failing.
                    messages[key] = property.Value.GetString();
                    break;
                default:
                    // Numbers, booleans, arrays and null reject the whole catalogue rather than
                    // being skipped.
                    throw new FormatException(
                        $"{locale}: '{key}' must be a string or an object, not {property.Value.ValueKind}.");
            }
        }
    }
}
