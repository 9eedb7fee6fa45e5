using System.Text.Json.Serialization;

namespace AlteTor.App.Feedback;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DraftFile))]
[JsonSerializable(typeof(QueuedFile))]
internal sealed partial class FeedbackFiles : JsonSerializerContext;
