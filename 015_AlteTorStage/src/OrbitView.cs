using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>A recorded orbit: the eye's direction from the focus, its distance, and the pan.</summary>
public readonly record struct OrbitView(double Yaw, double Pitch, double Distance, Double3 Pan)
{
    /// <summary>
    /// Whether another view matches this one within a tolerance: angles absolutely,
    /// distance relatively, and the pan relative to the distance (at least one unit).
    /// </summary>
    public bool IsNear(OrbitView other, double tolerance) =>
        Math.Abs(Yaw - other.Yaw) < tolerance
        && Math.Abs(Pitch - other.Pitch) < tolerance
        && Math.Abs(Distance / other.Distance - 1) < tolerance
        && (Pan - other.Pan).Length <= tolerance * Math.Max(1, Distance);
}
