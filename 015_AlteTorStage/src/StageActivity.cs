using System;
using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>
/// What the stage is doing right now, gathered from the rest of the application. Two facts matter most: whether anything on it is
/// moving, and how recently the stage was touched.
/// </summary>
public readonly record struct StageActivity(
    bool Minimized,
    bool Maximized,
    double VisibleShare,
    bool Watching,
    bool CameraMoving,
    double SecondsSinceStageInput,
    double SecondsSinceAnyInput,
    double FastestMotion,
    bool DecorativeAnimation);

/// <summary>
/// Decides how fast the stage should be redrawn. This is the whole of the power policy: everything else in the stage draws the same
/// picture at whatever rate this answers.
/// </summary>
public static class RenderScheduler
{
    /// <summary>How long after a stage input the redraw stays at full rate, so a tween finishes on cadence instead of stopping early.</summary>
    public const double InputWindow = 0.5;

    /// <summary>After this much user idleness the stage drops to its idle rate.</summary>
    public const double IdleAfter = 10 * 60;

    /// <summary>The frame-rate ceiling while no application window has the keyboard.</summary>
    public const int UnfocusedMaxFps = 30;

    /// <summary>
    /// What to ask the native renderer for while no application window has the keyboard: the configured limit, capped at
    /// <see cref="UnfocusedMaxFps"/>. While something is in focus this is the configured limit, 0 meaning unlimited.
    /// </summary>
    public static int EngineMaxFps(bool anyWindowFocused, int limit = 0) =>
        anyWindowFocused ? limit : limit > 0 ? Math.Min(UnfocusedMaxFps, limit) : UnfocusedMaxFps;

    /// <summary>
    /// How long the loop sleeps between frames, in microseconds, for each rate.
    /// </summary>
    public static int LoopSleepMicroseconds(StageRate rate) => rate switch
    {
        StageRate.Full => 6_900,
        StageRate.Slow or StageRate.MostlyCovered => 8_000,
        StageRate.Quiet => 16_000,
        StageRate.Idle => 40_000,
        StageRate.Stopped => 16_000,
        _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null),
    };

    /// <summary>
    /// What to do given what the user and the renderer are doing.
    /// </summary>
    public static StageRate Decide(StageActivity activity)
    {
        // Checked before anything else, so no input, camera move or motion can keep the stage
        // drawing while minimized, maximized or under 5% visible.
        if (activity.Minimized || activity.Maximized || activity.VisibleShare < 0.05)
            return StageRate.Stopped;

        var justInput = activity.SecondsSinceStageInput < InputWindow;
        // The reasons for full rate come first, so idleness never slows a moving stage. Idle
        // counts from the more recent of the two inputs. The 30 used here is the unfocused
        // ceiling: motion faster than that needs full rate.
        var rate = activity.Watching || activity.CameraMoving || justInput || activity.FastestMotion > UnfocusedMaxFps
            ? StageRate.Full
            : Math.Min(activity.SecondsSinceStageInput, activity.SecondsSinceAnyInput) >= IdleAfter
                ? StageRate.Idle
                : activity.FastestMotion >= 5 || activity.DecorativeAnimation
                    ? StageRate.Slow
                    : StageRate.Quiet;

        // Only Full and Slow are lowered to MostlyCovered. Quiet and Idle already ask for less
        // than its 30 fps, so they pass through.
        return activity.VisibleShare is < 0.25 && rate is StageRate.Full or StageRate.Slow
            ? StageRate.MostlyCovered
            : rate;
    }

    /// <summary>
    /// Whether a frame arriving this soon after the last should actually be drawn, under the rate this answers and the tier's ceiling
    /// on it. Never when the target rate is zero, always when it is 60 or more.
    /// </summary>
    public static bool ShouldRender(StageRate rate, double sinceLastRender, int tierCap = 60)
    {
        // The tier cap only lowers the target, so Full under a cap of 30 is judged as 30 here.
        var target = StageBudget.TargetFps(rate, tierCap);
        if (target <= 0)
            return false;
        // At 60 or more, pacing is left to the loop's sleep and the engine limit.
        if (target >= 60)
            return true;
        // At 10 fps a frame is drawn once 96 ms have passed since the last; at 30 fps, once about
        // 29.3 ms have.
        return sinceLastRender >= 1.0 / target - 0.004; // 4 ms of slack, so timer jitter cannot halve the stage's rate
    }
}
