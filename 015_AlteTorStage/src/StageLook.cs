namespace AlteTor.Stage;

/// <summary>
/// How the Stage draws: its antialiasing, whether glow is on, and the
/// upscaler it uses.
/// </summary>
public sealed record StageLook(StageAntialiasing Antialiasing, bool Glow, StageUpscaler Upscaler);
