namespace AlteTor.Stage;

/// <summary>
/// When a surface draws, under <c>SubViewport.renderTargetUpdateMode</c>.
/// </summary>
public enum StageUpdate
{
    /// <summary>The default: draw every frame the host ticks.</summary>
    Always,

    /// <summary>Draw on the next frame, then stop.</summary>
    Once,

    /// <summary>Never draw — last frame's pixels hold, indefinitely.</summary>
    Disabled,
}
