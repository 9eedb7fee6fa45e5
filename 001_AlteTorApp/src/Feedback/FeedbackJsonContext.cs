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
internal sealed partial class FeedbackJson : JsonSerializerContext;
