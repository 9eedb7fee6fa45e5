namespace AlteTor.Stage;

/// <summary>The rendering methods a stage can run under.</summary>
public enum StageRenderer
{
    /// <summary>
    /// ForwardPlus is 0, so default(StageRenderer) selects it.
    /// </summary>
    ForwardPlus,
    Compatibility,
}
