namespace AlteTor.Workspace;

/// <summary>
/// How a window other than the main one runs its stage. The first three are the choices the
/// window menu and the settings offer, in that order; the policy names them by what they do.
/// </summary>
public enum StageSetting
{
    /// <summary>The detected budget, uncapped where the hardware allows.</summary>
    Full,
    /// <summary>The light budget at a capped rate.</summary>
    Economy,
    /// <summary>The window's renderer stops.</summary>
    Off,
    /// <summary>Whatever the window the place was taken from runs.</summary>
    SameAsSource,
    /// <summary>No setting was recorded.</summary>
    None,
    Minimal,
    Automatic = Full,
    LimitFps = Economy,
    DisableAnimation = Off,
}
