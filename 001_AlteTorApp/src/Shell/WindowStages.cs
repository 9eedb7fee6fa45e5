using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>What one window renders with. <c>RateCap</c> is in frames per second.</summary>
public readonly record struct WindowStagePlan(QualityTier Budget, int? RateCap, bool Off);

/// <summary>
/// The rendering settings for a stage window. The main window keeps the
/// detected tier with no cap and is never off. Every other window follows
/// the stage setting.
/// </summary>
public static class WindowStages
{
    /// <summary>The rate every capped integrated window runs at.</summary>
    public const int IntegratedRate = 30;

    public static WindowStagePlan For(bool main, StageSetting setting, QualityTier tier)
    {
        // The main window ignores the setting entirely.
        if (main)
            return new WindowStagePlan(tier, null, false);

        // The setting arms come before the tier check, so DisableAnimation and LimitFps apply even
        // on Standard. LimitFps caps at 15, half of IntegratedRate.
        return setting switch
        {
            // Disable animation is the one choice that stops a window's
            // renderer instead of capping it. Off exists for exactly this.
            StageSetting.DisableAnimation => new WindowStagePlan(tier, null, true),
            StageSetting.LimitFps => new WindowStagePlan(
                QualityTier.Lite,
                15,
                false
            ),
            _ when tier == QualityTier.Standard => new WindowStagePlan(
                tier,
                null,
                false
            ),
            // A window on integrated hardware goes Lite and is capped at 30 FPS.
            _ => new WindowStagePlan(QualityTier.Lite, IntegratedRate, false),
        };
    }
}
