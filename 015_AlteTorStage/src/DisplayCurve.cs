namespace AlteTor.Stage;

/// <summary>
/// A display curve: logarithmic up to a radius, then easing back towards linear beyond it, with
/// value and slope continuous at the radius.
/// </summary>
/// <remarks>
/// Within the radius a distance r maps to R·ln(1+r/I)/ln(1+R/I); beyond it the curve carries on
/// from the slope at the radius and eases exponentially towards a slope of one.
/// </remarks>
public readonly record struct DisplayCurve
{
    private readonly double _log;
    private readonly double _slopeAtRadius;

    /// <summary>
    /// A curve with the given scale and radius.
    /// </summary>
    public DisplayCurve(double inner, double radius)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inner);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(radius);
        Inner = inner;
        Radius = radius;
        _log = Math.Log(1.0 + radius / inner);
        // This is the log part's slope R/((I+r)·ln(1+R/I)) taken at r = R, used to join the two
        // parts smoothly.
        _slopeAtRadius = radius / ((inner + radius) * _log);
    }

    /// <summary>The scale below which the curve is close to linear.</summary>
    public double Inner { get; }

    /// <summary>The distance at which the logarithmic part hands over to the eased one.</summary>
    public double Radius { get; }

    /// <summary>
    /// The displayed length for a world distance.
    /// </summary>
    public double Map(double r)
    {
        if (r <= Radius)
        {
            // Negative distances clamp to zero and display as zero.
            return Radius * Math.Log(1.0 + Math.Max(0.0, r) / Inner) / _log;
        }

        // At r = R, p is 0, so the value is R and the slope is _slopeAtRadius, matching the log
        // part. Far out, the slope nears one and the curve tends to r − (1 − slope)·R.
        double p = (r - Radius) / Radius;
        return r - (1.0 - _slopeAtRadius) * Radius * (1.0 - Math.Exp(-p));
    }
}
