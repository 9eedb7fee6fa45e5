namespace AlteTor.Universe.Flight;

/// <summary>
/// Trapezoidal maneuver profile with time-optimal square-root specialization.
/// </summary>
public readonly record struct TurnProfile(double Angle, double Alpha, double AccelTime, double Duration, double PeakRate)
{
    /// <summary>
    /// Constructs either a trapezoid or a square-root profile, depending on
    /// whether the cruise segment fits at peak rate <paramref name="omega"/>.
    /// </summary>
    public static TurnProfile Of(double angle, double omega, double alpha)
    {
        // Angle used up ramping to omega and back down; for example, omega 2 and alpha 1 give 4.
        double ramp = omega * omega / alpha;
        if (angle >= ramp)
        {
            double accelTime = omega / alpha;
            // For example, angle 10 gives accelTime 2, a 5-unit cruise and duration 7.
            return new(angle, alpha, accelTime, angle / omega + accelTime, omega);
        }
        else
        {
            // Too short to reach omega, so the rate peaks at alpha·accelTime midway.
            double accelTime = System.Math.Sqrt(angle / alpha);
            return new(angle, alpha, accelTime, 2 * accelTime, alpha * accelTime);
        }
    }

    /// <summary>Evaluates angle and rate at time <paramref name="tau"/> since the start of the maneuver.</summary>
    public TurnState At(double tau)
    {
        if (tau <= 0) return new(0, 0, false);
        if (tau >= Duration) return new(Angle, 0, false);

        if (tau < AccelTime) return new(0.5 * Alpha * tau * tau, Alpha * tau, true);
        if (tau <= Duration - AccelTime) return new(0.5 * Alpha * AccelTime * AccelTime + PeakRate * (tau - AccelTime), PeakRate, false);

        // Deceleration mirrors the ramp-up, timed back from the end, and is also flagged
        // Accelerating.
        double rem = Duration - tau;
        return new(Angle - 0.5 * Alpha * rem * rem, Alpha * rem, true);
    }
}
