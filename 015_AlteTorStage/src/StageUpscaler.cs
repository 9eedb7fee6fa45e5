namespace AlteTor.Stage;

/// <summary>The upscalers a stage can use.</summary>
public enum StageUpscaler
{
    /// <summary>
    /// Bilinear is the only member and 0, so every default names it.
    /// </summary>
    Bilinear,
}
