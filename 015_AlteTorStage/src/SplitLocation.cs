using System;
using System.Runtime.CompilerServices;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// A position held as whole light-years first and metres inside that second, so that nearby positions far from the origin keep
/// their precision.
/// </summary>
public readonly record struct SplitLocation(Double3 GalaxyLy, Double3 LocalM)
{
    /// <summary>This position as a displacement from <paramref name="origin"/>, in metres.</summary>
    public Double3 OffsetFrom(SplitLocation origin) =>
        (GalaxyLy - origin.GalaxyLy) * Units.MetersPerLightYear + (LocalM - origin.LocalM);

    /// <summary>This position, pushed by a displacement in metres and not yet folded back into whole light-years.</summary>
    public SplitLocation Plus(Double3 offset) => this with { LocalM = LocalM + offset };

    /// <summary>
    /// Where the position is <paramref name="t"/> of the way from <paramref name="from"/> to <paramref name="to"/>, as a displacement
    /// taken across the gap rather than interpolated across the split. Clamped, so an
    /// easing curve standing just over either end does not put the mark past either end.
    /// </summary>
    public static SplitLocation Toward(SplitLocation from, SplitLocation to, double t)
    {
        // The ends are returned as given, so a finished tween lands exactly on its mark without a
        // round trip through metres.
        if (t <= 0.0)
            return from;
        if (t >= 1.0)
            return to;
        // Scaling the metre gap and folding it back keeps the metre part within half a light-year.
        return from.Plus(to.OffsetFrom(from) * t).Normalized();
    }

    /// <summary>
    /// Where this position actually is, to the nearest whole light-year.
    /// </summary>
    public SplitLocation NearestWholeLightYears()
    {
        // Folding first keeps the metre part small before it is divided, so the whole part carries
        // most of the value.
        var n = Normalized();
        var at = n.GalaxyLy + n.LocalM / Units.MetersPerLightYear;
        // The metre part is dropped entirely, so the result sits on a whole light-year.
        return new SplitLocation(new Double3(Math.Round(at.X), Math.Round(at.Y), Math.Round(at.Z)), Double3.Zero);
    }

    /// <summary>The same position with the metre part brought back within half a light-year, the whole-light-year part taking the slack.</summary>
    public SplitLocation Normalized()
    {
        // For example, 2.3 light-years' worth of metres moves 2 into the whole part and leaves 0.3
        // in metres.
        var slack = new Double3(
            Math.Round(LocalM.X / Units.MetersPerLightYear),
            Math.Round(LocalM.Y / Units.MetersPerLightYear),
            Math.Round(LocalM.Z / Units.MetersPerLightYear));
        // With nothing to move, the position is returned untouched.
        return slack == Double3.Zero
            ? this
            : new SplitLocation(GalaxyLy + slack, LocalM - slack * Units.MetersPerLightYear);
    }
}
