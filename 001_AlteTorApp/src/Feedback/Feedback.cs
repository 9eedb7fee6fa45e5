namespace AlteTor.App.Feedback;

/// <summary>Screens, monitors and windows — one party.</summary>
public sealed record ScreenFacts(
    IReadOnlyList<MonitorFacts> Monitors, IReadOnlyList<WindowFacts> Windows);

/// <summary>
/// The settings that change how the client looks and behaves, in the same machine codes
/// the settings file uses — one party, one name per field, however many reports it has.
/// </summary>
public sealed record SettingsFacts(
    double UiScale, double ContentScale, string Density, string Tier, double? StageScale3D,
    bool Vsync, int FpsCap, bool ReducedMotion, bool ReduceTransparency, string ColorVision)
{
    /// <summary>The facts of <paramref name="settings"/> and the scaling actually in force.</summary>
    public static SettingsFacts Of(
        ClientSettings settings, double contentScale, bool reducedMotion, double? stageScale3D)
    {
        // A null settings throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(settings);
        // Content scale, reduced motion and the 3D stage scale come from the caller as the values
        // in force, not from the settings. Density, tier and colour vision become string codes
        // through FactCodes.Of.
        return new SettingsFacts(
            settings.UiScale,
            contentScale,
            FactCodes.Of(settings.Density),
            FactCodes.Of(settings.Tier),
            stageScale3D,
            settings.Vsync,
            settings.FpsCap,
            reducedMotion,
            settings.ReduceTransparency,
            FactCodes.Of(settings.ColorVision));
    }
}

/// <summary>One viewport's frame time — GPU time, which is what throttling drives.</summary>
public sealed record ViewportTime(string Viewport, double GpuMs);
