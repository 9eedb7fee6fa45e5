namespace AlteTor.Stage;

/// <summary>
/// Everything a frame's decision reads, and nothing it cannot already
/// know, so <see cref="WorldRenderer.Plan"/> and every test of it say
/// exactly which conditions they cover.
/// </summary>
public readonly record struct StageFrameInput(
    double DeltaSeconds,
    StageActivity Activity,
    int PhysicalWidth,
    int PhysicalHeight,
    bool Forced,
    double RefreshHz,
    double StageGpuMs,
    int EngineMaxFps);
