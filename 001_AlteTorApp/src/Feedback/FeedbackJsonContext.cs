using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlteTor.App.Feedback;

/// <summary>
/// Source-generated serializer metadata for the feedback facts. Keeps the package
/// trim/AOT-friendly and the schema explicit.
/// </summary>
[JsonSerializable(typeof(GameFacts))]
[JsonSerializable(typeof(SystemFacts))]
[JsonSerializable(typeof(HardwareFacts))]
[JsonSerializable(typeof(ScreenFacts))]
[JsonSerializable(typeof(SettingsFacts))]
[JsonSerializable(typeof(PerformanceFacts))]
[JsonSerializable(typeof(NetworkFacts))]
[JsonSerializable(typeof(FeedbackPlace))]
[JsonSerializable(typeof(OriginPlace))]
[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    // Some metrics can be infinite; allow named float literals so those
    // serialize as "Infinity" instead of throwing.
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
internal sealed partial class FeedbackJson : JsonSerializerContext
{
    /// <summary>One line: the snapshot as the preview shows it and the draft keeps it. Text is written as it
    /// reads, not escaped, so the preview shows the player what goes.</summary>
    public static JsonSerializerOptions Compact { get; } =
        new() { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Indented: the document the host submits, which a person on the team reads as it came.</summary>
    public static JsonSerializerOptions Readable { get; } =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
