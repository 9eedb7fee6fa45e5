using System;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The galaxy's core as a highlight: the sphere that holds <see cref="Systems"/> systems
/// at the core's density, drawn as a halo no smaller than a few pixels.
/// </summary>
public static class CoreHighlight
{
    /// <summary>The density of systems at the core, per cubic light-year.</summary>
    public const double DensityAtCore = 0.00273;

    /// <summary>How many systems the core's sphere holds.</summary>
    public const int Systems = 100;

    /// <summary>The core's radius, in light-years.</summary>
    public static double RadiusLy => Math.Cbrt(3 * Systems / (4 * Math.PI * DensityAtCore));

    /// <summary>The smallest halo, in pixels.</summary>
    public const double MinimumHaloPixels = 14;

    /// <summary>
    /// The size in pixels of the angle the core subtends from a distance, floored at
    /// <see cref="MinimumHaloPixels"/>.
    /// </summary>
    public static double HaloPixels(double distanceM, double pxPerRad) =>
        Math.Max(MinimumHaloPixels,
                 Math.Atan(RadiusLy * Units.MetersPerLightYear / Math.Max(distanceM, 1)) * pxPerRad);

    /// <summary>The galaxy-frame position the home star is looked for near.</summary>
    public static readonly Double3 ProvisionalLy = new(29052, 0, 7483);

    /// <summary>The G star nearest the provisional position, or the first star if there is none.</summary>
    public static GalaxyStar HomeStar(SectorCache cache)
    {
        ArgumentNullException.ThrowIfNull(cache);
        var field = new GalaxyField(cache);
        // An unlimited budget takes every existing sector around the provisional position, up to
        // 27.
        field.Update(ProvisionalLy, int.MaxValue);
        GalaxyStar? best = null;
        double bestDistance = double.PositiveInfinity;
        foreach (var star in field.Stars)
        {
            // Only G stars can be home. Distance is full 3D, not in the plane.
            if (star.Class != StarClass.G) continue;
            double distance = (GalaxyField.PositionOf(star) - ProvisionalLy).Length;
            // Strict less-than keeps the first of equally near stars in field order, which is
            // nearest sector first.
            if (distance < bestDistance) { bestDistance = distance; best = star; }
        }
        // With no G star, the first star stands in; an empty field makes this index throw.
        return best ?? field.Stars[0];
    }
}
