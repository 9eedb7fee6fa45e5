using AlteTor.Universe;
using System;
using System.Diagnostics.CodeAnalysis;

namespace AlteTor.Stage;

/// <summary>What the stage owes this frame, and why.</summary>
/// <param name="Rate">The rate the decision came to, before any warm-up hold.</param>
/// <param name="Render">Whether the frame does its work at all.</param>
/// <param name="Update">
/// What the output is asked to do: present it, or declare it static. Null
/// where the output is told nothing this frame, which is the common case
/// while the picture is still and merely being left alone.
/// </param>
/// <param name="LoopSleepMicroseconds">
/// An extra wait for the shell's frame loop, which has to exist at all because
/// it cannot pace itself to a rate the stage could then exceed.
/// </param>
/// <param name="AnimationSeconds">The clock the stage's motion runs on.</param>
/// <param name="Scale">
/// The fraction of the panel the work targets, in device pixels.
/// </param>
/// <param name="FpsCap">The frame rate the plan and the Settings cap grant this frame.</param>
/// <param name="Elapsed">
/// Seconds since the stage last rendered, so a rendered frame can say how far
/// the picture moved since the one on the panel; where nothing had rendered yet
/// there is no previous picture to have moved since.
/// </param>
[SuppressMessage("Performance", "CA1815:Override equals and operator equals on value types", Justification = "Never compared; the scheduler builds one per frame and the caller only reads it.")]
public readonly record struct StageTick(
    StageRate Rate,
    bool Render,
    StageUpdate? Update,
    int LoopSleepMicroseconds,
    double AnimationSeconds,
    double Scale,
    int FpsCap,
    double Elapsed);

/// <summary>
/// Decides, frame by frame, how hard the stage works and what the output is
/// asked to do about it.
/// </summary>
/// <remarks>
/// <para>
/// It owns the two pieces of state that outlive a frame: the <see cref="DynamicResolution"/>
/// estimate, which has to keep its observation history, and the warm-up countdown,
/// which only makes sense against the resolution it is warming up. Everything else
/// is a pure function of the <see cref="StageFrameInput"/>.
/// </para>
/// <para>
/// A host that has measured the right answer itself pins it with
/// <see cref="FixedScale"/>; the layer then neither probes nor observes, so the
/// two cannot disagree about what the picture costs.
/// </para>
/// </remarks>
/// <param name="tier">What the host measured about the hardware.</param>
public sealed class StageScheduler(QualityTier tier) {
    /// <summary>
    /// -1 means no warm-up. Otherwise this is an index into Plan.Steps that counts down one step
    /// per warm-up frame until it passes zero.
    /// </summary>
    private int _warmUp = -1;
    /// <summary>
    /// Starts infinite so the first frame has nothing to measure. Both progress and Observe treat a
    /// non-finite value as "no previous render".
    /// </summary>
    private double _sinceRender = double.PositiveInfinity;
    /// <summary>
    /// Starts as Always, so the first still frame writes Once. After that, still frames write
    /// nothing.
    /// </summary>
    private StageUpdate _written = StageUpdate.Always;
    private DynamicResolution? _resolution;
    private QualityTier _tier = tier;
    /// <summary>
    /// NaN until a usable GPU timing arrives. A frame with no timing keeps the last good one rather
    /// than erasing it.
    /// </summary>
    private double _lastGpuMs = double.NaN;

    // Where the last resolution plan was derived from, so a changed panel size
    // restarts the estimate rather than carrying one fitted to a different size.
    private (int, int) _size;
    private bool _rewarm;

    // The wall clock the estimate observes against, the rate of the last
    // rendered frame, and the clock the stage's motion runs on.
    private double _clock;
    private StageRate? _lastRenderedRate;
    private double _animation;

    /// <summary>
    /// The tier the host measured; changing it forces a fresh estimate.
    /// </summary>
    public QualityTier Tier {
        get => _tier;
        set {
            if (_tier == value) {
                return;
            }

            _tier = value;
            // Dropping the estimate makes the next PlanFor rebuild even at an unchanged size.
            // _rewarm makes that rebuild warm up as if it were the first.
            _resolution = null;
            _rewarm = true;
        }
    }

    /// <summary>
    /// The user's frame rate ceiling from Settings, or null for "Auto". The
    /// shell stores the option and hands it here every frame.
    /// </summary>
    public int? RateCap { get; set; }

    /// <summary>True while the resolution is still walking down from its start.</summary>
    public bool WarmingUp => FixedScale is null && (_warmUp >= 0 || _rewarm);

    /// <summary>
    /// When set, the stage renders at exactly this fraction with no estimate at
    /// all: no measuring either, since what is being measured is the answer.
    /// </summary>
    public double? FixedScale { get; set; }

    /// <summary>The resolution plan the most recent frame worked from.</summary>
    public ResolutionPlan? Plan { get; private set; }

    /// <summary>The fraction of the panel the stage is targeting right now.</summary>
    public double Scale => FixedScale
        ?? (_warmUp >= 0 && Plan is { } plan ? plan.Steps[_warmUp] : _resolution?.Scale ?? 1d);

    /// <summary>
    /// Weighs one frame and decides what it owes.
    /// </summary>
    /// <param name="input">What the frame observed.</param>
    /// <returns>What the frame is asked to do, and why.</returns>
    public StageTick Tick(in StageFrameInput input) {
        _clock += input.DeltaSeconds;
        _sinceRender += input.DeltaSeconds;
        // Zero, negative or non-finite timings are ignored rather than stored.
        if (double.IsFinite(input.StageGpuMs) && input.StageGpuMs > 0) {
            _lastGpuMs = input.StageGpuMs;
        }

        var plan = PlanFor(input.PhysicalWidth, input.PhysicalHeight);
        // A cap of zero or less counts as no cap. For example, a plan granting 120 with a Settings
        // cap of 60 gives 60.
        var cap = RateCap is { } limit && limit > 0 ? Math.Min(plan.FpsCap, limit) : plan.FpsCap;

        var rate = RenderScheduler.Decide(input.Activity);

        // Only a stage that is actually moving advances it, so an orbit never
        // speeds up or slows down as the frame rate does.
        if (rate is StageRate.Full or StageRate.Idle or StageRate.Slow or StageRate.MostlyCovered) {
            _animation += input.DeltaSeconds;
        }

        // A stopped frame neither renders nor spends a warm-up step, so the countdown holds until
        // the stage moves again.
        var warming = _warmUp >= 0 && rate != StageRate.Stopped;
        // Forced and warm-up frames skip the pacing check, so warm-up takes one rendered frame per
        // step.
        var render = rate != StageRate.Stopped
            && (input.Forced || warming || RenderScheduler.ShouldRender(rate, _sinceRender, cap));
        StageUpdate? update = null;
        var progress = 0d;

        if (render) {
            // The gap is read before it is reset below. On the first render it is infinite and
            // reported as 0.
            progress = double.IsFinite(_sinceRender) ? _sinceRender : 0;
            // Warm-up frames step the scale down deliberately, so their cost says nothing the
            // estimate should fit.
            if (!warming) {
                Observe(rate, cap, input.RefreshHz, input.EngineMaxFps);
            }
            // Only a target of 60 fps or more asks for Always. Below it, and on a warm-up frame,
            // the output draws this one frame.
            update = StageBudget.TargetFps(rate, cap) >= 60
                ? (warming ? StageUpdate.Once : StageUpdate.Always) : StageUpdate.Once;
            _sinceRender = 0;
            _lastRenderedRate = rate;
        } else if (_written == StageUpdate.Always) {
            // A still frame is a request too: say it was rendered once so the
            // output can stop presenting. A second one is silence, and silence
            // also keeps doing the last work; where the picture wants to move,
            // the first line above has already written its enabling request.
            update = StageUpdate.Once;
        }

        // The last request handed out is remembered. This is what lets the still-frame branch
        // above fire only once after rendering stops.
        if (update == _written && update == StageUpdate.Always) {
            update = null;
        } else if (update is { } given) {
            _written = given;
        }

        // Built before the countdown moves, so Scale reports the step this frame actually used.
        var tick = new StageTick(
            rate,
            render,
            update,
            RenderScheduler.LoopSleepMicroseconds(rate),
            _animation,
            Scale,
            cap,
            progress);

        if (warming) {
            // After Steps[0] is used, this reaches -1 and Scale falls back to the estimate.
            _warmUp--;
        }

        return tick;
    }

    /// <summary>
    /// The resolution plan for the current panel size, rebuilding both the plan
    /// and the estimate whenever that size changes.
    /// </summary>
    /// <param name="width">Panel pixel width.</param>
    /// <param name="height">Panel pixel height.</param>
    private ResolutionPlan PlanFor(int width, int height) {
        // A zero or negative panel size is treated as 1 pixel, so a plan always exists.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (_resolution is null || Plan is null || _size != (width, height)) {
            var first = Plan is null;
            _size = (width, height);
            Plan = StageBudget.Resolution(_tier, width, height);
            if (_resolution is null) {
                _resolution = new(Plan.Steps);
            } else {
                // Restart refits the existing estimate to the new steps.
                _resolution.Restart(Plan.Steps);
            }

            // Warm-up starts at the last step only on the first plan or after a tier change, never
            // on a plain resize. It never starts while FixedScale is set.
            _warmUp = !first && !_rewarm || FixedScale is not null ? -1 : Plan.Steps.Count - 1;
            _rewarm = false;
            // Forgetting the last rate makes the next Observe skip. This stops a gap that spans
            // the rebuild from being measured against the new plan.
            _lastRenderedRate = null;
        }

        return Plan;
    }

    /// <summary>Feeds one rendered frame's cost to the resolution estimate.</summary>
    /// <param name="rate">The rate the frame ran at.</param>
    /// <param name="cap">The granted frame rate, which the period is measured against.</param>
    /// <param name="refreshHz">The display's refresh rate.</param>
    /// <param name="engineMaxFps">The engine's own limit; zero where there is none.</param>
    private void Observe(StageRate rate, int cap, double refreshHz, int engineMaxFps) {
        // A fixed scale has no estimate that warm-up could fit, and therefore no
        // step to advance.
        if (FixedScale is not null || _resolution is null
            || rate is not (StageRate.Full or StageRate.Idle or StageRate.Slow or StageRate.MostlyCovered)
            || _lastRenderedRate != rate || !double.IsFinite(_sinceRender)
            || engineMaxFps > 0 && engineMaxFps < StageBudget.TargetFps(rate, cap)) {
            // Only a second consecutive render at the same moving rate is measured. An engine
            // limit below the target would make the period reflect the engine rather than the
            // stage.
            return;
        }

        // Seconds to milliseconds. _sinceRender still holds the gap here because Tick resets it
        // only after Observe.
        _resolution.Observe(
            _clock,
            _sinceRender * 1000,
            PresentationDeadline.PeriodMs(rate, refreshHz, cap),
            _lastGpuMs,
            StageBudget.GpuShareMs(cap));
    }
}
