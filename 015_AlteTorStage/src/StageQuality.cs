namespace AlteTor.Stage;

/// <summary>
/// How the Stage draws the sky, chosen by <see cref="QualityTier"/> and
/// the renderer in use: this file only decides.
/// </summary>
public static class StageQuality
{
    /// <summary>The rendering method name that <see cref="RendererOf"/> maps to
    /// <see cref="StageRenderer.Compatibility"/>.</summary>
    public const string CompatibilityMethod = "gl_compatibility";

    public static StageLook For(QualityTier tier, StageRenderer renderer)
    {
        // A tier outside Low, Medium and High throws rather than falling back.
        var antialiasing = tier switch
        {
            QualityTier.Low => renderer == StageRenderer.Compatibility
                ? StageAntialiasing.None
                : StageAntialiasing.Fxaa,
            QualityTier.Medium => StageAntialiasing.Msaa2X,
            QualityTier.High => StageAntialiasing.Msaa4X,
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
        };

        // Glow is dropped only at Low on the other renderers; under
        // Compatibility it stays set.
        var glow = tier != QualityTier.Low || renderer == StageRenderer.Compatibility;

        // The upscaler is Bilinear at every tier and on every renderer.
        return new StageLook(antialiasing, glow, StageUpscaler.Bilinear);
    }

    /// <summary>
    /// Exact, case-sensitive match; any other name, including null, maps to ForwardPlus.
    /// </summary>
    public static StageRenderer RendererOf(string renderingMethod) =>
        string.Equals(renderingMethod, CompatibilityMethod, StringComparison.Ordinal)
            ? StageRenderer.Compatibility
            : StageRenderer.ForwardPlus;
}
