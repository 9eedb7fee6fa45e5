using System;
using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>
/// Ease-in-out: zero derivative at both ends, so a tween neither jumps when it starts nor stops on a corner. The stage's
/// one easing curve.
/// </summary>
public static class Smoothstep
{
    /// <summary>Eased value of <paramref name="t"/>, clamped to [0, 1].</summary>
    public static double Of(double t)
    {
        var x = Math.Clamp(t, 0.0, 1.0);
        // At 0.25 this gives 0.15625 and at 0.5 exactly 0.5. Anything outside [0, 1] has already
        // been clamped to an end.
        return x * x * (3.0 - 2.0 * x);
    }

    /// <summary>Eased progress from <paramref name="from"/> to <paramref name="to"/> at <paramref name="x"/>.</summary>
    public static double Between(double from, double to, double x) => Of((x - from) / (to - from));
}
