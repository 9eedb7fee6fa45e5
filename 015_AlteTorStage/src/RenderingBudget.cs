using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>The resolutions the stage can settle on, sized against the window it is facing.</summary>
/// <param name="FpsCap">What to render at here: 60, or 30 where the window is too large for the budget at 60.</param>
/// <param name="Steps">The scales to use, in order, top first.</param>
/// <param name="PixelsPerFrame">The pixel budget a frame has here.</param>
public sealed record ResolutionPlan(int FpsCap, IReadOnlyList<double> Steps, double PixelsPerFrame)
{
    /// <summary>The finest scale of the plan.</summary>
    public double Top => Steps[0];

    /// <summary>Whether the stage renders below 60 here.</summary>
    public bool HalfRate => FpsCap < 60;
}

/// <summary>
/// How much the stage may draw, measured in pixels a frame. The cost of a frame scales with its pixels, so the pixel count is what
/// decides the scale the stage is drawn at.
/// </summary>
public static class StageBudget
{
    /// <summary>The coarsest the stage is ever drawn, of the window.</summary>
    public const double MinimumScale = 0.5;

    /// <summary>The unit scales are rounded to.</summary>
    public const double ScaleGrid = 1.0 / 20;

    /// <summary>The most steps a plan holds.</summary>
    public const int MaxSteps = 4;

    /// <summary>The smallest spacing between two steps: two grid units.</summary>
    public const double StepSpacing = 2 * ScaleGrid;

    /// <summary>What a frame may cost at 60 fps, in ms.</summary>
    public const double GpuShareAt60Ms = 10;

    /// <summary>The most pixels a frame may draw at 60 fps for each quality tier.</summary>
    public static double PixelBudget(QualityTier tier) => tier switch
    {
        QualityTier.High => 2_100_000,
        QualityTier.Medium or QualityTier.Standard => 500_000,
        QualityTier.Low or QualityTier.Lite or QualityTier.Software or QualityTier.Off => 300_000,
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
    };

    /// <summary>
    /// The top scale for a window of this many pixels: as fine as the budget allows, up to 1.
    /// </summary>
    public static double TopScale(QualityTier tier, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Scale applies to both axes, so pixels go with its square. For High at 2560×1440, the
        // budget is 2,100,000 pixels against 3,686,400 window pixels, giving a scale of about
        // 0.755.
        return Math.Min(1.0, Math.Sqrt(PixelBudget(tier) / ((double)width * height)));
    }

    /// <summary>
    /// Whether the window is too large for the budget even at the coarsest scale there is, so that the stage renders at half rate.
    /// </summary>
    public static bool RunsAtHalfRate(QualityTier tier, int width, int height) =>
        TopScale(tier, width, height) < MinimumScale;

    /// <summary>
    /// What to render at for a rate and a tier, with the rate the tier allows instead where that is lower.
    /// </summary>
    public static int TargetFps(StageRate rate, int tierCap = 60)
    {
        // A zero or negative cap throws rather than giving a zero or negative target.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tierCap);
        var asked = rate switch
        {
            StageRate.Full => 60,
            StageRate.Slow => 30,
            StageRate.MostlyCovered => 30,
            StageRate.Quiet => 10,
            StageRate.Idle => 5,
            StageRate.Stopped => 0,
            _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null),
        };
        return Math.Min(asked, tierCap);
    }

    /// <summary>
    /// The plan for a window: the budget, doubled when the stage runs at half rate, the top scale it allows on the grid, and up to
    /// <see cref="MaxSteps"/> evenly spaced steps from there down to <see cref="MinimumScale"/>.
    /// </summary>
    public static ResolutionPlan Resolution(QualityTier tier, int width, int height)
    {
        var halfRate = RunsAtHalfRate(tier, width, height);
        // At half rate each frame has twice the time, so it gets twice the pixels.
        var pixels = PixelBudget(tier) * (halfRate ? 2 : 1);
        var fit = Math.Min(1.0, Math.Sqrt(pixels / ((double)width * height)));
        // Never below the coarsest scale, even where the doubled budget still does not fit.
        var top = Math.Max(MinimumScale, OnGrid(fit));
        // This counts the whole spacing intervals between top and minimum, plus one. The 1e-9 keeps an
        // exact multiple from rounding down a step. For a top of 0.75 this gives 3 steps; for a top
        // of 0.5 it gives 1.
        var count = Math.Min(MaxSteps, (int)Math.Floor((top - MinimumScale) / StepSpacing + 1e-9) + 1);
        var steps = new double[count];
        for (var i = 0; i < count; i++)
            steps[i] = count == 1 ? top : OnGrid(top - (top - MinimumScale) * i / (count - 1));
        // PixelsPerFrame carries the doubled budget when the cap is 30.
        return new ResolutionPlan(halfRate ? 30 : 60, steps, pixels);
    }

    /// <summary>What a frame may cost at <paramref name="fps"/>, in ms: the 60 fps share spread across the frame time.</summary>
    public static double GpuShareMs(int fps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fps);
        // At 30 fps this is 20 ms, and at 10 fps it is 60 ms.
        return GpuShareAt60Ms * 60.0 / fps;
    }

    /// <summary>The nearest scale on the grid.</summary>
    public static double OnGrid(double scale) => Math.Round(scale / ScaleGrid, MidpointRounding.AwayFromZero) / 20.0;
}
