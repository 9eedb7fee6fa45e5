/*
 * Declares immutable positional records that group the facts attached to a feedback report: game
 * build, system, hardware, screen, settings, performance, network, and where the report came from.
 * FeedbackJson is a source-generated System.Text.Json context covering exactly these nine records.
 * It writes camelCase property names and allows named floating-point literals, so NaN or Infinity
 * values serialize as strings instead of throwing.
 */
using AlteTor.Universe;
using AlteTor.Session;

namespace AlteTor.App.Feedback;

public sealed record GameFacts(string BuildFlavor, string? Version, string Capability, string Language,
    string? HandOff, string? Exe, string? Channel, string? Slot, string? Layout);

public sealed record SystemFacts(string OsDescription, string? OsBuild, string CpuDescription, string CpuArchitecture,
    int LogicalCores, string? CpuClass, double? MemoryGb, string? WslVersion, string[] WslDistros,
    string GpuAdapters, string CpuGpuLine, string? VulkanSoftware,
    string? BrowserDescription, string Currency, string Regional, int DisplayCount, string DwmComposition);

/// <summary>
/// Every reading is nullable, so a sensor that reports nothing serializes as a JSON null rather
/// than a made-up zero.
/// </summary>
public sealed record HardwareFacts(double? CpuTempC, double? GpuTempC, double? GpuUse, string? ThermalState, string? Throttling,
    string? ThermalAuthority, double? RamTempC);

public sealed record ScreenFacts(string[] Monitors, string? PrimaryResolution, double? RetinaScale);

public sealed record SettingsFacts(double UiScale, double ContentScale, string Density, string Tier, double? StageScale3D,
    bool Vsync, int FpsCap, bool ReducedMotion, bool ReduceTransparency, string ColorVision);

/// <summary>
/// FramesCaptured is the only non-nullable field here; a NaN average serializes as "NaN" through
/// the context options.
/// </summary>
public sealed record PerformanceFacts(double? Fps, double? AvgFrameMs, long FramesCaptured, double? GpuRenderMs, double? HeapMb);

public sealed record NetworkFacts(long? NetworkSentBytes, long? PeakDownloadBps);

/// <summary>
/// Forwards all four positional values to the StagePlace constructor, and Camera stays null unless
/// it is supplied.
/// </summary>
public sealed record FeedbackPlace(string Window, string Level, string Focus, CameraPlace? Camera = null) : StagePlace(Window, Level, Focus, Camera);

/// <summary>
/// Chain serializes as a JSON array in list order.
/// </summary>
public sealed record OriginPlace(string Window, string Fallback, IReadOnlyList<string> Chain);

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[System.Text.Json.Serialization.JsonSerializable(typeof(GameFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SystemFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HardwareFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ScreenFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SettingsFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PerformanceFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(NetworkFacts))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FeedbackPlace))]
[System.Text.Json.Serialization.JsonSerializable(typeof(OriginPlace))]
internal sealed partial class FeedbackJson : System.Text.Json.Serialization.JsonSerializerContext { }
