namespace AlteTor.Stage;

/// <summary>
/// How quickly the camera rig moves between the positions the player asked for.
/// </summary>
public enum CameraSpeed
{
    /// <summary>
    /// Unlimited is 0, so an unset CameraSpeed means Unlimited.
    /// </summary>
    Unlimited,
    Moderate,
    Slow,
}

/// <summary>The smoothing strengths the settings screen names, one level at a time.</summary>
public enum CameraSmoothing
{
    None,
    Light,
    Standard,
    Strong,
}
