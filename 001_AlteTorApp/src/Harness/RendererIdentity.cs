using System.Text.Json;

namespace AlteTor.App.Harness;

/// <summary>
/// The graphics driver that did the rendering, laid beside the captures [§A8.9.2].
/// </summary>
public sealed record RendererIdentity(
    string Adapter,
    string Vendor,
    string ApiVersion,
    string Driver,
    string RenderingMethod,
    string Engine)
{
    /// <summary>
    /// The identity a file holds, or null when any of the six is missing or the text is not one.
    /// </summary>
    public static RendererIdentity? TryParse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Any other schema version, a non-number version or a non-object root gives null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schemaVersion", out var version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetInt32() != GoldenResult.SchemaVersion)
            {
                return null;
            }

            // A JSON null or a number counts as missing. An empty string is accepted.
            static string? TextOf(ref JsonElement parent, string name) =>
                parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
            // All six must be strings, and the first one that is missing ends the chain with null.
            return TextOf(ref root, "adapter") is { } adapter
                && TextOf(ref root, "vendor") is { } vendor
                && TextOf(ref root, "apiVersion") is { } apiVersion
                && TextOf(ref root, "driver") is { } driver
                && TextOf(ref root, "renderingMethod") is { } method
                && TextOf(ref root, "engine") is { } engine
                    ? new RendererIdentity(adapter, vendor, apiVersion, driver, method, engine)
                    : null;
        }
        catch (JsonException)
        {
            // Text that isn't JSON gives null rather than an exception.
            return null;
        }
    }

    /// <summary>Whether the two are the same renderer, apart from the engine.</summary>
    public bool SameRendererAs(RendererIdentity other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The copy takes this engine, so record equality compares only the other five, ordinally
        // as strings.
        return this == other with { Engine = Engine };
    }

    /// <summary>The record a run lays down beside its output.</summary>
    public string ToJson() => HandJson.Write(json =>
    {
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", GoldenResult.SchemaVersion);
        json.WriteString("adapter", Adapter);
        json.WriteString("vendor", Vendor);
        json.WriteString("apiVersion", ApiVersion);
        json.WriteString("driver", Driver);
        json.WriteString("renderingMethod", RenderingMethod);
        json.WriteString("engine", Engine);
        json.WriteEndObject();
    });
}
