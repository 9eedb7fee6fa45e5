using AlteTor.Stage.Placeholder;

namespace AlteTor.Stage.Art;

/// <summary>
/// The studio constants of design.md §25.8: the sheet camera frames the node with 5%
/// headroom, and one render setup lights the set. PURE; the values ride into the
/// render through the contract pipeline (tools/art).
/// </summary>
public static class ArtStudio
{
    /// <summary>
    /// The sheet camera framing (design.md §25.8): the distance at which the bounding
    /// sphere fits the vertical field of view with 5% headroom, together with the near
    /// clip (5% of the radius) and the far clip (the distance plus the sphere's diameter).
    /// </summary>
    /// <param name="radius">the asset's measured bounding-sphere radius</param>
    /// <param name="fieldOfViewDegrees">the sheet camera's vertical field of view</param>
    public static (double Distance, double Near, double Far) Framing(double radius, double fieldOfViewDegrees)
    {
        // The angle is half the field of view in radians. At radius / sin of that angle the sphere
        // just touches the frustum, and 1.05 adds the headroom. For radius 10 at 60°: 10 / sin 30°
        // = 20, times 1.05 = 21; near 0.5, far 41.
        double distance = radius / Math.Sin(fieldOfViewDegrees * Math.PI / 360) * 1.05;
        // Far is distance plus diameter, which reaches past the sphere's back surface at distance
        // + radius.
        return (distance, 0.05 * radius, distance + 2 * radius);
    }

    /// <summary>The backdrop's zenith.</summary>
    public static Rgb SkyTop { get; } = Rgb.Hex(0x9a9a9a);

    /// <summary>The backdrop's horizon.</summary>
    public static Rgb SkyHorizon { get; } = Rgb.Hex(0x6e6e6e);

    /// <summary>The backdrop's nadir.</summary>
    public static Rgb Ground { get; } = Rgb.Hex(0x2e2e2e);

    /// <summary>The key light: energy, elevation and azimuth in degrees.</summary>
    public static (double Energy, double Elevation, double Azimuth) Key { get; } = (1.3, -35, 35);

    /// <summary>The fill light.</summary>
    public static (double Energy, double Elevation, double Azimuth) Fill { get; } = (0.35, 20, -60);

    /// <summary>The ambient light energy.</summary>
    public const double AmbientEnergy = 0.45;
}
