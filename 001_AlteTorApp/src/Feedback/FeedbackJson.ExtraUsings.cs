using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlteTor.Realtime;
using AlteTor.Stage;

namespace AlteTor.App.Feedback;

// camelCase property names, and NaN / Infinity allowed as named
// floating-point literals.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(GameFacts))]
[JsonSerializable(typeof(SystemFacts))]
[JsonSerializable(typeof(HardwareFacts))]
[JsonSerializable(typeof(ScreenFacts))]
[JsonSerializable(typeof(SettingsFacts))]
[JsonSerializable(typeof(PerformanceFacts))]
[JsonSerializable(typeof(NetworkFacts))]
[JsonSerializable(typeof(FeedbackPlace))]
[JsonSerializable(typeof(OriginPlace))]
internal sealed partial class FeedbackJson : JsonSerializerContext;
