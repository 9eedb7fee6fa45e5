using System;
using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>
/// The rates and cycles of the stage's decorative motion: the slow drift, the travelling gas bands, clouds, star surfaces and coronas.
/// </summary>
public static class StageAnimation
{
    /// <summary>How fast gas bands travel, per second.</summary>
    public const double GasFlowPerSecond = 0.004;

    /// <summary>How fast clouds drift, per second.</summary>
    public const double CloudDriftPerSecond = 0.0015;

    /// <summary>How fast a star's surface moves, per second.</summary>
    public const double StarSurfacePerSecond = 0.003;

    /// <summary>How fast a corona moves, per second.</summary>
    public const double CoronaPerSecond = 0.08;

    /// <summary>The radius in pixels above which a star is drawn with a corona.</summary>
    public const double CoronaFromRadiusPx = 1.5;

    /// <summary>How long one loop of the drift takes, in seconds.</summary>
    public const double DriftLoopSeconds = 3600;

    /// <summary>The period after which the gas flow phase wraps.</summary>
    public const double GasFlowPeriod = 64 * Math.PI;

    /// <summary>How long before the wrap the gas flow starts to fade over.</summary>
    public const double GasFlowFade = 4;

    /// <summary>
    /// Where the drift has got to after <paramref name="seconds"/>: a point going once round a circle per loop, starting at the origin.
    /// </summary>
    public static (double, double) Drift(double seconds)
    {
        var loops = seconds / DriftLoopSeconds;
        // Only the fraction of a loop is used, so the angle stays in [0, 2π) however large the
        // seconds grow.
        var angle = (loops - Math.Floor(loops)) * 2.0 * Math.PI;
        // About 573. The circumference equals the loop time, so the point travels one unit a
        // second.
        var radius = DriftLoopSeconds / (2 * Math.PI);
        // Subtracting 1 puts the point at the origin at zero seconds and again at each whole loop.
        return ((Math.Cos(angle) - 1.0) * radius, Math.Sin(angle) * radius);
    }

    /// <summary>
    /// The gas flow at <paramref name="seconds"/>: the current phase, the phase one period back, and how far the fade to the next
    /// period has got.
    /// </summary>
    public static GasFlow GasFlowAt(double seconds)
    {
        // The phase wraps every 64π, about 201 units, which at 0.004 a second takes about 50,000
        // seconds.
        var periods = seconds * GasFlowPerSecond / GasFlowPeriod;
        var phase = (periods - Math.Floor(periods)) * GasFlowPeriod;
        // The fade starts 4 before the wrap and takes 3, so it is complete for the last unit
        // before the phase resets.
        var fade = Smoothstep.Of((phase - (GasFlowPeriod - GasFlowFade)) / 3.0);
        // The previous phase is always negative, one period behind, so both can be drawn across
        // the wrap.
        return new GasFlow(phase, phase - GasFlowPeriod, fade);
    }

    /// <summary>How fast a surface of this radius moves on screen, in pixels a second.</summary>
    public static double SpeedOf(DecorativeSurface surface, double radiusPx)
    {
        // Negative radii count as zero.
        var radius = Math.Max(0.0, radiusPx);
        var rate = surface switch
        {
            DecorativeSurface.Star => radiusPx > CoronaFromRadiusPx ? CoronaPerSecond : StarSurfacePerSecond,
            DecorativeSurface.GasBands => GasFlowPerSecond,
            DecorativeSurface.Clouds => CloudDriftPerSecond,
            _ => throw new ArgumentOutOfRangeException(nameof(surface), surface, null),
        };
        // A star of radius 2 px has a corona, so it moves at 0.16 px a second.
        return radius * rate;
    }
}
