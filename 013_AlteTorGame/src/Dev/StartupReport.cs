using System.Text.Json;
using System.Text.Json.Serialization;
using AlteTor.App;

namespace AlteTor.Game.Dev;

/// <summary>What <c>--startup-report</c> writes: the build and machine the run stood on, and the
/// marks taken at the autoload's entry, at the first drawn frame and once the start had settled.</summary>
public sealed record StartupReport
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public string Version { get; init; } = "";
    public BuildChannel Channel { get; init; }
    public string Os { get; init; } = "";
    public string Driver { get; init; } = "";
    public string RenderingMethod { get; init; } = "";
    public string Adapter { get; init; } = "";
    public string UserDataDir { get; init; } = "";
    public StartupMark EnterTree { get; init; }
    public StartupMark FirstFrame { get; init; }
    public StartupMark Settled { get; init; }

    /// <summary>The report as indented JSON, with camel-case names.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
