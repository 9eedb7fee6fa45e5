using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlteTor.App.Feedback;

// Имена свойств камелкейсом; NaN/Infinity пишутся литералами.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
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
