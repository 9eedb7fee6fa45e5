using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>
/// The stage's baseline motion when nothing else is happening on it: a slow drift, so the window is
/// not a still photograph.
/// <list type="bullet">
/// <item><see cref="YawPerSecond"/>: angular speed about up.</item>
/// <item><see cref="Pitch"/>: the fixed tilt of the camera.</item>
/// </list>
/// </summary>
public sealed class StageDrift
{
    /// <summary>Radians a second about up.</summary>
    public const double YawPerSecond = 0.012;

    /// <summary>Forward nodded down.</summary>
    public const double Pitch = 0.32;

    /// <summary>How far the eye sits from the origin, in light-years.</summary>
    public const double DistanceLightYears = 320;

    /// <summary>
    /// Whether the world is drifting at all. Even when set, there is no motion under <see cref="ReducedMotion"/>.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Platform consent for moving imagery, separate from <see cref="Active"/>.
    /// </summary>
    public bool ReducedMotion { get; set; }

    /// <summary>Whether motion is permitted to be active at all.</summary>
    public bool Moving => Active && !ReducedMotion;

    /// <summary>Yaw over <paramref name="seconds"/>, in radians, or zero while drift is off or time has stopped.</summary>
    public double Turn(double seconds) => Moving && double.IsFinite(seconds) && seconds > 0 ? YawPerSecond * seconds : 0.0;

    /// <summary>
    /// Sideways speed of a point at <paramref name="halfDiagonalPx"/> from the centre, in pixels a second, or zero while drift is off.
    /// </summary>
    public double ScreenSpeed(double halfDiagonalPx) => Moving && halfDiagonalPx > 0 ? YawPerSecond * halfDiagonalPx : 0.0;
}
