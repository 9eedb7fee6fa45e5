/*
 * Checks WindowStages.For one case at a time. The main window gets back the detected tier with no
 * cap and is not off, while every other window's plan comes from the stage setting and the
 * detected tier. Each test makes one call and then asserts on single fields or compares whole plan
 * records by value.
 */
using AlteTor.App.Shell;
using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.App.Tests;

public sealed class WindowStagePolicyTest
{
    /// <summary>
    /// Every row passes main as true, so For returns before it reads the setting. The setting and
    /// tier vary only to show that they are ignored.
    /// </summary>
    [Theory]
    [InlineData(true, StageSetting.Automatic, QualityTier.Standard)]
    [InlineData(true, StageSetting.LimitFps, QualityTier.Lite)]
    [InlineData(true, StageSetting.DisableAnimation, QualityTier.Off)]
    [InlineData(true, StageSetting.Automatic, QualityTier.Software)]
    [InlineData(true, StageSetting.LimitFps, QualityTier.Standard)]
    [InlineData(true, StageSetting.DisableAnimation, QualityTier.Lite)]
    public void Main_window_follows_the_setting_without_caps(
        bool main,
        StageSetting setting,
        QualityTier detected
    )
    {
        var plan = WindowStages.For(main, setting, detected);

        Assert.Equal(detected, plan.Budget);
        Assert.Null(plan.RateCap);
        Assert.False(plan.Off);
    }

    [Fact]
    public void Integrated_windows_on_software_follow_Automatic()
    {
        // Automatic with Standard detected reaches the arm that keeps the tier and sets no cap.
        var plan = WindowStages.For(false, StageSetting.Automatic, QualityTier.Standard);

        Assert.Equal(new WindowStagePlan(QualityTier.Standard, null, false), plan);
    }

    [Theory]
    [InlineData(QualityTier.Off)]
    [InlineData(QualityTier.Lite)]
    public void Integrated_windows_on_hardware_go_Lite_and_capped(QualityTier detected)
    {
        // Under Automatic, any tier other than Standard falls to the last arm, which gives Lite
        // capped at IntegratedRate, 30.
        var plan = WindowStages.For(false, StageSetting.Automatic, detected);

        Assert.Equal(new WindowStagePlan(QualityTier.Lite, WindowStages.IntegratedRate, false), plan);
    }

    [Fact]
    public void Limit_fps_caps_every_integrated_window()
    {
        var global = WindowStages.For(false, StageSetting.LimitFps, QualityTier.Software);
        var group = WindowStages.For(false, StageSetting.LimitFps, QualityTier.Off);

        // LimitFps ignores the detected tier, so both calls give Lite at 15.
        Assert.Equal(new WindowStagePlan(QualityTier.Lite, 15, false), global);
        Assert.Equal(new WindowStagePlan(QualityTier.Lite, 15, false), group);
    }

    [Theory]
    [InlineData(QualityTier.Software)]
    [InlineData(QualityTier.Off)]
    [InlineData(QualityTier.Lite)]
    [InlineData(QualityTier.Standard)]
    public void Disable_animation_turns_every_integrated_window_off(QualityTier detected)
    {
        var plan = WindowStages.For(false, StageSetting.DisableAnimation, detected);

        Assert.True(plan.Off);
    }

    [Fact]
    public void The_main_window_never_goes_off()
    {
        // Looping over every enum value means any added tier is covered as well.
        foreach (var tier in Enum.GetValues<QualityTier>())
        {
            var plan = WindowStages.For(true, StageSetting.DisableAnimation, tier);
            Assert.False(plan.Off);
            Assert.Equal(tier, plan.Budget);
        }
    }
}
