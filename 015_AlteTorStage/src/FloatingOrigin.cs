using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// Keeps the eye near zero by moving the frame instead, in exact whole light-years.
/// </summary>
public sealed class FloatingOrigin
{
    /// <summary>How far the eye may be from the origin before the frame moves in whole light-years.</summary>
    public const double RebaseLightYears = 1000;

    public FloatingOrigin(SplitLocation origin) => Origin = origin;

    /// <summary>Where the frame currently is.</summary>
    public SplitLocation Origin { get; private set; }

    /// <summary>
    /// Move the frame if the eye has wandered far from it.
    /// </summary>
    /// <returns>Whether the frame moved.</returns>
    public bool Update(SplitLocation eye)
    {
        // At exactly 1000 light-years the frame stays put; it moves only beyond that.
        if (eye.OffsetFrom(Origin).Length <= RebaseLightYears * Units.MetersPerLightYear)
            return false;

        // The eye's position is snapped to whole light-years, so the origin moves in exact steps.
        Origin = eye.NearestWholeLightYears();
        return true;
    }

    /// <summary>A galaxy-frame point, in light-years from the origin.</summary>
    public Double3 LightYearsTo(Double3 galaxyLy) =>
        galaxyLy - Origin.GalaxyLy - Origin.LocalM / Units.MetersPerLightYear;

    /// <summary>A located point, in light-years from the origin.</summary>
    public Double3 LightYearsTo(SplitLocation location) => location.OffsetFrom(Origin) / Units.MetersPerLightYear;
}
