using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using AlteTor.App.Performance;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Stage;
using AlteTor.Universe;

using Godot;

namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// Drives one of the classic's scenarios in the running application and measures it.
/// </summary>
/// <remarks>
/// The measurement is judged by <see cref="PerformanceBudget"/>. The probe can shorten the measured
/// phases through the probe options; it never measures anything differently or loosens a limit.
/// </remarks>
public partial class PerformanceScenario : ProbeScript
{
    /// <summary>How many universe seconds pass for each real second while the universe runs live.</summary>
    private const double UniverseSpeed = 600;

    /// <summary>How fast the camera turns while the application is kept busy.</summary>
    private const double OrbitRadiansPerSecond = 0.05;

    /// <summary>How long a phase runs before the measured one.</summary>
    private const double WarmUpSeconds = 5;

    /// <summary>How long a move may take before the next step goes on regardless.</summary>
    private const double MoveTimeoutSeconds = 20;

    /// <summary>The time between two notches of the wheel.</summary>
    private const double NotchSeconds = 0.05;

    /// <summary>How many notches the wheel may turn before the scenario gives up.</summary>
    private const int MostNotches = 400;

    /// <summary>How far apart stars that are bunched at once are pushed; the classic's 40 CSS pixels.</summary>
    private const float ApartPx = 40f;

    /// <summary>Long enough to settle near a hundred keyframes on the software renderer.</summary>
    private const double SettleTimeoutSeconds = 60;

    /// <summary>The classic's six expand/collapse toggles.</summary>
    private const int Toggles = 6;

    /// <summary>How long the classic holds each button down before releasing it.</summary>
    private const double ToggleSeconds = 1.5;

    private readonly ScenarioKind _kind;
    private readonly string _name;

    private StageShell _shell = null!;
    private Metrics _metrics = null!;
    private double _phaseStart;
    private double _universeClock;
    private double _privateMbStart;
    private TimeSpan _cpuStart;
    private ScenarioMeasurement? _measurement;

    /// <summary>Names the probe asks for.</summary>
    public PerformanceScenario(ScenarioKind kind, string name)
    {
        _kind = kind;
        _name = name;
    }

    /// <inheritdoc />
    public override string ProbeName => _name;

    private StageHost Stage => _shell.Stage;

    /// <inheritdoc />
    protected override void Build()
    {
        _shell = GetTree().Root.GetNode<Main>("Main").Shell;

        // A headless capture never holds an idle process at a hundred FPS.
        OS.LowProcessorUsageMode = true;

        // With an infinite period, the measured window runs only from Restart in Begin to Measure
        // in End.
        _metrics = new Metrics { PeriodSeconds = double.PositiveInfinity };
        AddChild(_metrics);

        Vector2I window = GetWindow().Size;
        Report.Set("window", $"{window.X}x{window.Y}");
        Report.Set("contentScale", Host.ContentScale);
        Report.Set("tier", Stage.Tier.ToString());
        Report.Set("vsync", DisplayServer.WindowGetVsyncMode(0).ToString());

        Report.Set("threadModel", ProjectSettings.GetSetting(
            "rendering/driver/threads/thread_model", default).AsInt32());

        Soak(Busy);

        switch (_kind)
        {
            case ScenarioKind.Busy:
                // The classic timed a 151-star universe, which this application has no equivalent
                // of. What stands in is the cost of standing up the window, the stage and the
                // galaxy, which runs once on every launch.
                Timed(seconds: WarmUpSeconds, load: Busy, measure: false);
                Timed(Seconds(SettleTimeoutSeconds), Busy, measure: true);
                break;

            case ScenarioKind.Watching:
                // Startup leaves the universe expanded; collapse it so the five scenarios behind
                // this one all see the same single-star root the classic stood every one of them on.
                Then(() => _shell.Layout.ToggleCollapseAll(), frames: 10);
                Timed(seconds: WarmUpSeconds, load: Live, measure: false);
                Timed(Seconds(30 * 60), Live, measure: true);
                break;

            case ScenarioKind.Quiet:
                Timed(seconds: WarmUpSeconds, load: RealTime, measure: false);
                QueueSettle();
                Timed(Seconds(600), RealTime, measure: true);
                break;

            case ScenarioKind.Zoom:
                // The first pass is not measured, so the same route runs once before the measured
                // pass.
                QueueZoom(measure: false);
                QueueZoom(measure: true);
                break;

            case ScenarioKind.Collapse:
                QueueCollapse(measure: false);
                QueueCollapse(measure: true);
                break;

            default:
                throw new InvalidOperationException($"No script for {_kind}.");
        }
    }

    /// <inheritdoc />
    protected override void Conclude()
    {
        // Every scenario queues exactly one phase with measure set, so reaching here without a
        // measurement means that phase never ended.
        if (_measurement is not { } measurement)
        {
            throw new InvalidOperationException("The timed phase measured nothing.");
        }

        bool software = PerformanceBudget.SoftwareRenderer(RenderingServer.GetVideoAdapterName());
        Report.Set("softwareRenderer", software);

        foreach (BudgetCheck check in PerformanceBudget.Check(_kind, measurement, software))
        {
            Report.Criterion(check.Name, check.Outcome switch
            {
                BudgetOutcome.Pass => ProbeOutcome.Pass,
                BudgetOutcome.Fail => ProbeOutcome.Fail,
                BudgetOutcome.Measured => ProbeOutcome.Measured,
                _ => throw new InvalidOperationException($"No probe outcome for {check.Outcome}."),
            }, check.Detail);
        }
    }

    /// <summary>
    /// Only phases that pass their length through here can be shortened. Warm-ups use the fixed
    /// constant.
    /// </summary>
    private double Seconds(double fallback) => Host.Options.ProbeSeconds ?? fallback;

    private void Busy(double seconds)
    {
        // The expanded tree and the proper-motion tails are the whole cost of the live universe,
        // so every simulated frame advances it the way the live universe advances it.
        Live(seconds);
        Stage.Rig.Orbit(OrbitRadiansPerSecond * seconds, 0);
    }

    private void Live(double seconds)
    {
        Advance(seconds * UniverseSpeed);
    }

    private void RealTime(double seconds)
    {
        Advance(seconds);
    }

    private void Advance(double universeSeconds)
    {
        _universeClock += universeSeconds;
        // The universe time is the probe's base time plus everything advanced so far. At
        // UniverseSpeed 600, a 16 ms frame under Live moves the universe 9.6 s on, and one real
        // second moves it ten minutes.
        Stage.FixedUniverseTime = ProbeUniverseTime + _universeClock;
    }

    private void Timed(double seconds, Action<double> load, bool measure)
    {
        Then(() =>
        {
            EveryFrame = load;
            // EveryFrame is set before Begin so the load is in place when _phaseStart is taken.
            // The until check measures the phase length from that start.
            Begin(measure);
        }, until: () => Now() - _phaseStart >= seconds,
            look: () =>
            {
                // The load is cleared before End, so nothing advances while the figures are read.
                EveryFrame = null;
                End(measure);
            });
    }

    private void QueueSettle()
    {
        double started = 0;
        Then(() =>
        {
            started = Now();
            EveryFrame = RealTime;
            FlyHome();
        },
            until: () => Stage.Rate == StageRate.Quiet || Now() - started > SettleTimeoutSeconds);
    }

    /// <summary>The classic's scrolling scenario; see <c>PerformanceScenariosTest.zoomThroughTheUniverseAndBack</c>.</summary>
    private void QueueZoom(bool measure)
    {
        Then(() => BeginLive(measure));

        QueueMove(() => Stage.GalaxyOverview());
        QueueMove(() => Stage.Overview());
        QueueMove(FlyHome);
        QueueMove(() => Stage.Overview());
        QueueMove(() => Stage.GalaxyOverview());
        QueueMove(FlyHome);
        QueueMove(() => Stage.GalaxyOverview());

        StageObject home = new(Stage.StarSystem.HomeBody);

        // Apart returns 0 while either object is off screen, so this step continues until both are
        // projected at least 40 px apart.
        QueueWheel(() => StageObject.Star, factor: 0.84, done: () => Apart(home) >= ApartPx);
        QueueWheel(() => home, factor: 0.84, done: () =>
            Stage.Rig.TargetDistance <= Stage.StarSystem.Bodies[home.Index].RadiusM
                * 1.35 * 1.0001);

        // The click sets the distance to the observer's own, which zooming out races, so the
        // observer only has to be back next to the galaxy rather than stepping out early.
        QueueWheel(target: null, factor: 1.19, done: () =>
            Stage.Rig.TargetDistance >= StageHost.GalaxyOverviewDistance);
        // A move that does nothing just waits, for at most MoveTimeoutSeconds, for the rig to stop
        // before the phase ends.
        QueueMove(() => { });

        Then(() => EndLive(measure));
    }

    /// <summary>
    /// The classic clicked a point in the galaxy picture, which flew and moved at once; here the
    /// settle waits on each leg separately, which the picture does on faster hardware anyway.
    /// </summary>
    private void QueueMove(Action move)
    {
        double started = 0;

        Then(() =>
        {
            started = Now();
            move();
        }, until: () => !Stage.Rig.IsMoving || Now() - started > MoveTimeoutSeconds);
    }

    /// <summary>
    /// Turns the wheel one notch a tick at the classic's 20 Hz.
    /// </summary>
    private void QueueWheel(Func<StageObject>? target, double factor, Func<bool> done)
    {
        Vector2 pointer = default;
        int notches = 0;
        double lastNotch = 0;

        Then(() =>
        {
            // The pointer is fixed once when the step starts; without a target it is the middle of
            // the stage. A target with no projection throws instead of zooming at an arbitrary
            // point.
            pointer = target is null ? Stage.Size / 2 : (Stage.ProjectionOf(target())
                ?? throw new InvalidOperationException($"The wheel's target {target()} is not on the screen.")).Position;
            notches = 0;
            lastNotch = Now();
            EveryFrame = seconds =>
            {
                Live(seconds);

                if (Now() - lastNotch >= NotchSeconds)
                {
                    lastNotch = Now();
                    notches++;
                    Stage.ZoomAt(pointer, factor);
                }
            };
        },
            until: () =>
            {
                if (done())
                {
                    return true;
                }

                // At one notch per 0.05 s, 400 notches is about 20 s of turning before the
                // scenario fails.
                if (notches >= MostNotches)
                {
                    throw new InvalidOperationException($"The wheel turned {MostNotches} notches without getting there.");
                }

                return false;
            },
            look: () => EveryFrame = Live);
    }

    private float Apart(StageObject body)
    {
        if (Stage.ProjectionOf(body) is not { } at || Stage.ProjectionOf(StageObject.Star) is not { } star)
        {
            return 0;
        }

        return at.Position.DistanceTo(star.Position);
    }

    private void FlyHome()
    {
        Stage.FlyTo(new StageObject(Stage.StarSystem.HomeBody));
    }

    private void QueueCollapse(bool measure)
    {
        Then(() => BeginLive(measure));

        for (int toggle = 0; toggle < Toggles; toggle++)
        {
            // Each toggle declares its own started, so each queued step's closure times only
            // itself.
            double started = 0;

            Then(() =>
            {
                started = Now();
                _shell.Layout.ToggleCollapseAll();
            }, until: () => Now() - started >= ToggleSeconds);
        }

        Then(() => EndLive(measure));
    }

    private void BeginLive(bool measure)
    {
        EveryFrame = Live;
        Begin(measure);
    }

    private void EndLive(bool measure)
    {
        EveryFrame = null;
        End(measure);
    }

    private void Begin(bool measure)
    {
        // The classic's frame-rate probe sits still; the concurrency one is what measured the
        // catalogue being downloaded while the screen moved. Either way there is nothing else
        // going on, so turning the network off cannot change what is measured.
        Host.Online.Realtime.Stop();

        _phaseStart = Now();

        // Unmeasured phases still stop the network and record their start, so warm-ups run under
        // the same conditions and for their full length.
        if (!measure)
        {
            return;
        }

        _privateMbStart = PrivateMb();
        _cpuStart = ProcessCpu();
        _metrics.Restart();
    }

    private void End(bool measure)
    {
        if (!measure)
        {
            return;
        }

        (ProcessMetrics process, IReadOnlyList<WindowMetrics> windows) = _metrics.Measure();
        // Keeps the divisions below finite when a measured phase ends in the same instant it
        // began.
        double elapsed = Math.Max(0.000001, Now() - _phaseStart);

        // CPU seconds the process used per wall-clock second. Dividing by the processor count
        // turns it into a share of the whole machine: 2 CPU seconds over 4 s on 8 processors gives
        // 0.5 × 100 / 8 = 6.25%.
        double cpuSeconds = (ProcessCpu() - _cpuStart).TotalSeconds / elapsed;
        double cpu = cpuSeconds * 100.0 / System.Environment.ProcessorCount;

        // The main window is taken to be the first window that has a stage.
        WindowMetrics backdrop = windows.FirstOrDefault(window => window.Stage is not null)
            ?? throw new InvalidOperationException("The main window has no stage.");

        _measurement = new ScenarioMeasurement(process, backdrop, Stage.Tier, _privateMbStart, cpu);

        Report.Set("process", MetricsText.Line(process));
        Report.Set("mainWindow", MetricsText.Line(backdrop));
        Report.Set("seconds", elapsed);
    }

    private static double PrivateMb()
    {
        using Process process = Process.GetCurrentProcess();
        // The 1024.0 makes this a floating-point division, so 524,288,000 bytes gives exactly 500
        // MB rather than a truncated whole number.
        return process.PrivateMemorySize64 / (1024 * 1024.0);
    }
}
