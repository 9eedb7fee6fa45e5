namespace AlteTor.Universe.Flight;

/// <summary>The local vertical, local horizontal frame of a chart at a time, the station's
/// state its origin, with the frame's angular rate.</summary>
public readonly record struct Lvlh(StateVector Station, Double3 X, Double3 Y, Double3 Z, Double3 Omega)
{
    /// <summary>The frame at a chart time: X along the position, Z along the angular momentum,
    /// Y their cross, an orthonormal right-handed basis.</summary>
    public static Lvlh Of(IFlightWorld world, string station, double t)
    {
        ArgumentNullException.ThrowIfNull(world);
        var s = world.StationState(station, t);
        var h = Double3.Cross(s.R, s.V);
        var x = Vec3.Unit(s.R);
        var z = Vec3.Unit(h);
        // Y = Z × X completes the right-handed set. Omega = (r × v)/|r|² is the frame's rotation
        // rate.
        return new Lvlh(s, x, Double3.Cross(z, x), z, h * (1d / Double3.Dot(s.R, s.R)));
    }

    /// <summary>A vector given in this frame's components, read in the chart's frame.</summary>
    public Double3 FromLvlh(Double3 v) => Vec3.InBasis(X, Y, Z, v);
}
