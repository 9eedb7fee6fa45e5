namespace AlteTor.Stage;

using AlteTor.Universe;

/// <summary>
/// Log-compressed distance display: near things keep their true scale; everything beyond
/// <see cref="LinearRange" /> grows only logarithmically.
/// </summary>
public static class DistanceMap
{
    /// <summary>The rendered far distance.</summary>
    public const double Far = 1.0e6;

    /// <summary>The distances shown linearly.</summary>
    public const double LinearRange = 20_000.0;

    /// <summary>The nearest a camera's near plane is ever placed.</summary>
    public const double NearestNearPlane = 0.05;

    /// <summary>The mapped distance for a world distance. Linear to <see cref="LinearRange" />, then 1+ln beyond, continuous and increasing.</summary>
    public static double Map(double distance) =>
        distance <= LinearRange ? distance : LinearRange * (1.0 + Math.Log(distance / LinearRange));

    /// <summary>The world distance that maps to a mapped distance; the inverse of <see cref="Map" />.</summary>
    public static double Unmap(double mapped) =>
        mapped <= LinearRange ? mapped : LinearRange * Math.Exp(mapped / LinearRange - 1.0);

    /// <summary>
    /// The near plane for a camera whose nearest point lies at a given distance: half its mapped
    /// distance, kept above <see cref="NearestNearPlane" />.
    /// </summary>
    public static double NearPlane(double nearest) => Math.Max(NearestNearPlane, Map(Math.Max(0.0, nearest)) / 2.0);

    /// <summary>
    /// The displayed point for a relative position: the same direction at the mapped length, or
    /// zero when the position is too close to have a direction.
    /// </summary>
    public static Double3 Mapped(Double3 relative)
    {
        double d = relative.Length;
        // The threshold avoids dividing by a near-zero length when rescaling to the mapped
        // distance.
        return d < 1e-9 ? Double3.Zero : relative * (Map(d) / d);
    }
}
