namespace AlteTor.Stage;

/// <summary>The antialiasing modes a stage can render with.</summary>
public enum StageAntialiasing
{
    /// <summary>
    /// None is 0, the default of an unset StageAntialiasing.
    /// </summary>
    None,
    Fxaa,
    Msaa2X,
    Msaa4X,
}
