namespace AlteTor.Universe.Flight;

/// <summary>
/// A quaternion slew along the great arc between two attitudes; the angle along the arc is
/// shaped by a trapezoidal or square-root profile, with the shortest-arc sign.
/// </summary>
public readonly record struct Slew(Quat Q0, Quat Q1, TurnProfile Turn)
{
    /// <summary>Plans a slew between two attitudes under the omega and alpha limits.</summary>
    public static Slew Plan(Attitude from, Attitude to, double omega, double alpha)
    {
        Quat a = Quat.Of(from);
        Quat b = Quat.Of(to);
        // Since q and -q are the same attitude, Abs takes the shorter arc; Min clamps rounding
        // past 1, which would make Acos return NaN.
        double cos = System.Math.Min(1.0, System.Math.Abs(Quat.Dot(a, b)));
        // The rotation angle is twice the half-angle between the quaternions.
        return new(a, b, TurnProfile.Of(2 * System.Math.Acos(cos), omega, alpha));
    }

    /// <summary>Evaluates the slew at time <paramref name="tau"/> since the start of the maneuver.</summary>
    public SlewState At(double tau)
    {
        TurnState turn = Turn.At(tau);
        // A zero-angle slew would divide by zero here; u otherwise runs from 0 to 1.
        double u = Turn.Angle == 0 ? 0.0 : turn.Angle / Turn.Angle;
        return new(Quat.Slerp(Q0, Q1, u).ToAttitude(), turn.Angle, turn.Rate, turn.Accelerating);
    }
}

/// <summary>Closed-form Stumpff functions of a universal variable.</summary>
public static class Stumpff
{
    /// <summary>Below this magnitude the trig/hyperbolic forms suffer catastrophic cancellation.</summary>
    public const double SeriesLimit = 0.1;

    /// <summary>
    /// Taylor coefficients, with C2 = Σ(-z)^k/(2k+2)! and C3 = Σ(-z)^k/(2k+3)!.
    /// </summary>
    private const double
        C0 = 1.0 / 2, C1 = -1.0 / 24, C2 = 1.0 / 720, C3 = -1.0 / 40320,
        C4 = 1.0 / 3628800, C5 = -1.0 / 479001600, C6 = 1.0 / 87178291200,
        S0 = 1.0 / 6, S1 = -1.0 / 120, S2 = 1.0 / 5040, S3 = -1.0 / 362880,
        S4 = 1.0 / 39916800, S5 = -1.0 / 6227020800, S6 = 1.0 / 1307674368000;

    /// <summary>Returns <c>(C2(z), C3(z))</c>.</summary>
    public static (double c2, double c3) Of(double z)
    {
        if (System.Math.Abs(z) < SeriesLimit)
        {
            // Horner evaluation from the highest term inward; near zero, C2 is about 1/2 and C3
            // about 1/6.
            double c2 = C5 + z * C6;
            double c3 = S5 + z * S6;
            c2 = C4 + z * c2; c3 = S4 + z * c3;
            c2 = C3 + z * c2; c3 = S3 + z * c3;
            c2 = C2 + z * c2; c3 = S2 + z * c3;
            c2 = C1 + z * c2; c3 = S1 + z * c3;
            c2 = C0 + z * c2; c3 = S0 + z * c3;
            return (c2, c3);
        }

        if (z > 0)
        {
            double sqrtZ = System.Math.Sqrt(z);
            return ((1 - System.Math.Cos(sqrtZ)) / z, (sqrtZ - System.Math.Sin(sqrtZ)) / (sqrtZ * sqrtZ * sqrtZ));
        }
        else
        {
            // Negative z takes the hyperbolic forms; dividing by -z keeps both results positive.
            double sqrtNegZ = System.Math.Sqrt(-z);
            return ((System.Math.Cosh(sqrtNegZ) - 1) / -z, (System.Math.Sinh(sqrtNegZ) - sqrtNegZ) / (sqrtNegZ * sqrtNegZ * sqrtNegZ));
        }
    }
}
