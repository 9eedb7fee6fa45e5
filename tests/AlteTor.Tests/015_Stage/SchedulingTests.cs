using AlteTor.Stage;
using Xunit;

namespace AlteTor.Tests.Stage;

public sealed class SchedulingTests
{
    private const double Frame = 1 / 60.0;

    private static readonly StageActivity Moving = new(false, false, 1, false, true, 0, 0, 0, false);
    private static readonly StageActivity Still = new(false, false, 1, false, false, 5, 5, 0, false);

    private static StageTick Tick(StageScheduler scheduler, StageActivity activity, int width = 1920, int height = 1080) =>
        scheduler.Tick(new StageFrameInput(Frame, activity, width, height, false, 60, 4, 0));

    [Fact]
    public void Frames_are_paced_by_what_the_stage_does_and_the_tier_it_runs_at()
    {
        var scheduler = new StageScheduler(QualityTier.High);
        // The first plan warms up from the coarsest step, each step one drawn frame.
        var plan = Enumerable.Range(0, 4).Select(_ => Tick(scheduler, Moving)).ToArray();
        Assert.All(plan, tick => Assert.Equal((StageRate.Full, true, (StageUpdate?)StageUpdate.Once, 60), (tick.Rate, tick.Render, tick.Update, tick.FpsCap)));
        Assert.Equal(scheduler.Plan!.Steps.Reverse(), plan.Select(tick => tick.Scale));
        // The camera moving keeps the stage's motion running.
        Assert.Equal(4 * Frame, plan[^1].AnimationSeconds, 1e-9);
        Assert.False(scheduler.WarmingUp);
        // Moving at full rate the output presents continuously, asked once.
        Assert.Equal(StageUpdate.Always, Tick(scheduler, Moving).Update);
        Assert.Null(Tick(scheduler, Moving).Update);
        // Frames late at full rate step the resolution down.
        var late = Enumerable.Range(0, DynamicResolution.Window + 1)
            .Select(_ => scheduler.Tick(new StageFrameInput(0.05, Moving, 1920, 1080, false, 60, 40, 0))).ToArray()[^1];
        Assert.True(late.Scale < plan[^1].Scale);

        // Still, the stage draws at the quiet 10 fps, each drawn frame presented once.
        var quiet = Enumerable.Range(0, 60).Select(_ => Tick(scheduler, Still)).ToArray();
        Assert.All(quiet, tick => Assert.Equal(StageRate.Quiet, tick.Rate));
        Assert.InRange(quiet.Count(tick => tick.Render), 9, 11);
        Assert.All(quiet.Where(tick => tick.Render), tick => Assert.Equal(StageUpdate.Once, tick.Update));

        // A Lite window plan on a 4K panel is over its pixel budget and drops to half rate; the
        // Settings cap lowers it further.
        scheduler.Tier = QualityTier.Lite;
        scheduler.RateCap = 24;
        var lite = Tick(scheduler, Moving, 3840, 2160);
        Assert.Equal((true, 24), (scheduler.Plan!.HalfRate, lite.FpsCap));
        Assert.Equal(StageBudget.MinimumScale, lite.Scale);
        Assert.Equal(60, new StageScheduler(QualityTier.Standard).Tick(
            new StageFrameInput(Frame, Moving, 1280, 720, false, 60, 4, 0)).FpsCap);

        // Unfocused, the engine is held to 30 fps; focused it keeps the Settings limit.
        Assert.Equal((0, 144, 30, 20), (RenderScheduler.EngineMaxFps(true), RenderScheduler.EngineMaxFps(true, 144),
            RenderScheduler.EngineMaxFps(false), RenderScheduler.EngineMaxFps(false, 20)));
    }

    [Fact]
    public void Hidden_or_covered_stages_stop_or_slow_and_the_animation_clock_holds_when_still()
    {
        Assert.Equal(StageRate.Stopped, RenderScheduler.Decide(Moving with { Minimized = true }));
        Assert.Equal(StageRate.Stopped, RenderScheduler.Decide(Moving with { VisibleShare = 0.04 }));
        Assert.Equal(StageRate.MostlyCovered, RenderScheduler.Decide(Moving with { VisibleShare = 0.2 }));
        Assert.Equal(StageRate.Slow, RenderScheduler.Decide(Still with { DecorativeAnimation = true }));
        Assert.Equal(StageRate.Idle, RenderScheduler.Decide(Still with { SecondsSinceStageInput = 700, SecondsSinceAnyInput = 601 }));

        var scheduler = new StageScheduler(QualityTier.Medium);
        var slow = Enumerable.Range(0, 30).Select(_ => Tick(scheduler, Still with { DecorativeAnimation = true })).ToArray();
        Assert.Equal(30 * Frame, slow[^1].AnimationSeconds, 1e-9);
        // Slow draws at 30 fps, and every drawn frame is presented.
        Assert.All(slow.Where(tick => tick.Render), tick => Assert.Equal(StageUpdate.Once, tick.Update));
        Assert.Equal(slow[^1].AnimationSeconds, Tick(scheduler, Still).AnimationSeconds);
        Assert.False(Tick(scheduler, Moving with { Minimized = true }).Render);
    }

    [Fact]
    public void Resolution_steps_keep_the_smallest_spacing_below_an_uneven_top()
    {
        // Medium at 1400x845 gives a top of 0.65, not a whole number of spacings above 0.5.
        var steps = StageBudget.Resolution(QualityTier.Medium, 1400, 845).Steps;
        Assert.Equal(0.65, steps[0], 1e-9);
        Assert.All(steps.Zip(steps.Skip(1)), pair => Assert.True(pair.First - pair.Second >= StageBudget.StepSpacing - 1e-9));
    }

    [Fact]
    public void A_quality_change_shows_its_notice_before_it_applies()
    {
        var preparation = new GraphicsPreparation();
        Assert.Equal(QualityTier.Medium, preparation.Next(QualityTier.Medium, false, 0));
        Assert.False(preparation.Preparing);

        Assert.Null(preparation.Next(QualityTier.High, false, Frame));
        Assert.True(preparation.Preparing);
        // Two frames with the notice are not enough until half a second has passed.
        Assert.Null(preparation.Next(QualityTier.High, false, Frame));
        Assert.Null(preparation.Next(QualityTier.High, false, Frame));
        Assert.Equal(QualityTier.High, preparation.Next(QualityTier.High, false, 0.5));
        // The notice stays while the new tier warms up, then goes.
        Assert.Null(preparation.Next(QualityTier.High, true, Frame));
        Assert.True(preparation.Preparing);
        Assert.Null(preparation.Next(QualityTier.High, false, Frame));
        Assert.False(preparation.Preparing);
    }
}
