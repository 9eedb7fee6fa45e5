/*
 * Declares four immutable positional records that hold system, hardware, monitor and window facts
 * as plain values, compared by value rather than by reference.
 */
using System.Collections.Frozen;

namespace AlteTor.App.Feedback;

public sealed record SystemFacts(
    string Name, string Version, string? Alias, string? Distribution,
    string Architecture, string Locale, string KeyboardLayout, string KeyboardLanguage);

/// <summary>
/// The memory and video-memory readings are nullable, so an unknown value stays distinct from zero.
/// </summary>
public sealed record HardwareFacts(
    string Cpu, int Threads,
    double? RamTotalMb, double? RamAvailableMb,
    string Gpu, string GpuVendor, string GpuType, string? Driver,
    double? VideoMemoryUsedMb, string RenderingMethod, string GraphicsApi);

public sealed record MonitorFacts(
    int Width, int Height, double? RefreshHz, double Scale, int Dpi, bool Primary);

public sealed record WindowFacts(
    string Id, int Monitor, int Width, int Height, string Mode, bool Focused);
