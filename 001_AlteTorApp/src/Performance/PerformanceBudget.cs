using System.Globalization;
using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>What the design sets, at the reference: an AMD R5 5600G, Radeon RX 6500 XT, 16 GB of memory and 1366x768.
/// Treat the limits as starting values until they are measured on the reference machine.</summary>
public static class PerformanceBudget
{
    /// <summary>The reference machine's window. The budget is not set at any other size.</summary>
    public const int ReferenceWidth = 1366;

    public const int ReferenceHeight = 768;

    /// <summary>How far, as a share, the window may be off the reference's size and still count as the reference.</summary>
    public const double ReferenceTolerance = 0.05;
    /// <summary>The share of its frames the stage has to draw when it has one to draw.</summary>
    public const double RateShare = 0.95;

    /// <summary>The share of its frames the stage is allowed to come late on.</summary>
    public const double MissedShare = 0.05;

    /// <summary>A frame's CPU: the main thread and the engine on its render thread together.</summary>
    public const double FrameCpuMs = 13d;
    public const double EngineMs = 5d;
    public const double StageModelMs = 3d;

    /// <summary>The main thread's share: the UI and the study data, 3 ms and 2 ms, with Godot's work around them
    /// counted in.</summary>
    public const double UiAndDataMs = 5d;
    public const double GpuMs = 14d;
    public const double GcPauseMs = 5d;

    /// <summary>The cap a frame's allocation is checked against.</summary>
    public const long LiveFrameBytes = 64 * 1024;
    public const double HitchMs = 50d;

    /// <summary>A quiet stage renders at most this; the check allows one frame over.</summary>
    public const int QuietFps = 10;
    public const double QuietCpuPercent = 3d;
    public const double MemoryMb = 850d;

    /// <summary>The budget is set at the tier the design sets it at.</summary>
    public const QualityTier ReferenceTier = QualityTier.High;

    /// <summary>Whether the window is the reference's size, within the tolerance.</summary>
    public static bool AtReferenceResolution(int width, int height) =>
        Math.Abs(width / (double)ReferenceWidth - 1) <= ReferenceTolerance &&
        Math.Abs(height / (double)ReferenceHeight - 1) <= ReferenceTolerance;

    /// <summary>The rate the stage is set to run a frame of the window's size at: 60 unless the tier's pixel budget
    /// halves the rate at that size, which is 30.</summary>
    public static int TargetStageFps(QualityTier tier, int width, int height) =>
        StageBudget.RunsAtHalfRate(tier, width, height) ? 30 : 60;

    /// <summary>Every budget the design sets, checked for one scenario's run.</summary>
    public static IReadOnlyList<BudgetCheck> Check(ScenarioKind kind, ScenarioMeasurement measurement,
        bool softwareRenderer)
    {
        ArgumentNullException.ThrowIfNull(measurement);
        var process = measurement.Process;
        var window = measurement.Window;
        var l = process.Loop;
        var stage = window.Stage ?? throw new ArgumentException("The main window has no stage.", nameof(measurement));
        var referenceTier = measurement.Tier == ReferenceTier;
        // Timing limits are enforced only when both the tier and the window size match the
        // reference. Otherwise those checks are only measured.
        var reference = AtReferenceResolution(window.Width, window.Height) && referenceTier;
        var why = referenceTier ? "" :
            string.Create(CultureInfo.InvariantCulture,
                $" (the budget is set at the {ReferenceTier} tier; this run is at {measurement.Tier})");
        // Only one note is shown. A tier mismatch takes precedence over a size mismatch, and a run
        // at the reference gets none.
        var noteReference = referenceTier ? reference ? "" :
            string.Create(CultureInfo.InvariantCulture,
                $" (the budget is set at {ReferenceWidth}x{ReferenceHeight}; this window is {window.Width}x{window.Height})") : why;
        var checks = new List<BudgetCheck>();

        var c = process.Pipelines;
        // Only "draw" compilations fail the check. The other kinds appear in the detail for
        // reference.
        Add($"zero \"draw\" pipeline compilations after the warm-up",
            AuditOk(c.Draw == 0),
            $"canvas {c.Canvas}, mesh {c.Mesh}, surface {c.Surface}, draw {c.Draw}, specialization {c.Specialization}");

        Add($"no GC pause over {GcPauseMs:0} ms",
            SoftwareCheck(l.GcPauseMaxMs <= GcPauseMs),
            $"longest {l.GcPauseMaxMs:0.00} ms, {l.GcPauseMs:0.00} ms in all");

        // Idle loops are the loops that drew nothing, that is, Loops minus Drawn.
        Add($"idle loops allocate nothing managed",
            AuditOk(l.IdleAllocatedBytes == 0),
            $"{l.IdleAllocatedBytes} bytes over {l.Loops - l.Drawn} loops that drew nothing");

        // Scenarios with live updates are only measured here; the others are held to the cap.
        var liveUpdates = kind is ScenarioKind.Busy or ScenarioKind.Watching;
        Add($"frames with live updates allocate {LiveFrameBytes / 1024} KB or less",
            liveUpdates ? BudgetOutcome.Measured : AuditOk(l.AllocatedMaxBytes <= LiveFrameBytes),
            $"{l.AllocatedMeanBytes / 1024d:0.0} KB per frame, at most {l.AllocatedMaxBytes / 1024d:0.0} KB");

        // A quiet run ends here and gets its own limits, so the rate, CPU, GPU and memory checks
        // below never apply to it.
        if (kind == ScenarioKind.Quiet)
        {
            // The quiet cap allows one frame over the rate for the run's length. For example, 30 s
            // at 10 FPS allows 301 stage frames.
            var cap = QuietFps * stage.Seconds + 1;
            Add($"a quiet stage renders {QuietFps} FPS or less",
                AuditOk(stage.Frames <= cap),
                $"{stage.Frames} stage frames in {stage.Seconds:0.0} s (at most {cap:0}), ended {MetricsText.Name(stage.Rate)}");
            Add($"no frame drawn between its ticks (no RenderingServer writes)",
                AuditOk(l.DrawnWithoutStageFrame == 0),
                $"{l.DrawnWithoutStageFrame} of {l.Drawn} frames drawn without a stage frame");
            Add($"the game under {QuietCpuPercent:0}% CPU",
                SoftwareCheck(measurement.ProcessCpuPercent <= QuietCpuPercent),
                $"{measurement.ProcessCpuPercent:0.0} % of the machine");
            return checks;
        }

        // The resolution the stage's tier sets its budget at, and the rate that leaves it.
        var budget = StageBudget.Resolution(measurement.Tier, window.Width, window.Height);
        // This is the per-axis scale that keeps a frame within the tier's pixel budget. It is a
        // square root because the scale shrinks both width and height. For example, 0.5 Mpx at
        // 1366x768 (1.049 Mpx) gives sqrt(0.4766), about 0.690.
        var reachable = Math.Sqrt(budget.PixelsPerFrame / ((double)window.Width * window.Height));
        // The 1e-6 lets a scale that lands on the top step pass despite floating-point rounding.
        Add($"the {measurement.Tier} tier's pixel budget, {budget.PixelsPerFrame / 1e6:0.00} Mpx per frame{(budget.HalfRate ? " at half rate" : "")}, to the {0.05:0.00} scale grid",
            AuditOk(stage.ScaleMax <= budget.Top + 1e-6),
            $"its scale {Math.Min(1, reachable):0.000} at {window.Width}x{window.Height}, top step {budget.Top:0.00} ({Pixels(budget.Top):0.00} Mpx); the stage reached {stage.ScaleMax:0.00} ({Pixels(stage.ScaleMax):0.00} Mpx), ended at {stage.Scale:0.00}");

        Add($"no frame over {HitchMs:0} ms",
            SoftwareCheck(l.Hitches == 0),
            $"{l.Hitches} over {HitchMs:0} ms, longest {l.FrameMaxMs:0.0} ms");

        // Only Busy and Watching runs go on to the rate, CPU, GPU and memory checks.
        if (kind is not (ScenarioKind.Busy or ScenarioKind.Watching))
            return checks;

        // The rate the stage is set to run at this size, and whether it reaches it.
        var target = TargetStageFps(measurement.Tier, window.Width, window.Height);
        // A run with no deadlines counts as none late rather than dividing 0 by 0.
        var missed = stage.Deadlines == 0 ? 0 : (double)stage.MissedDeadlines / stage.Deadlines;
        Add($"the stage at {target} FPS{(target < 60 ? ", the tier's rate at this size" : "")}: at least {RateShare * 100:0}% of its frames, at most {MissedShare * 100:0}% of them late",
            ReferenceTierOk(stage.FramesPerSecond >= target * RateShare && missed <= MissedShare),
            $"{stage.FramesPerSecond:0.0} FPS, {stage.MissedDeadlines} of {stage.Deadlines} late ({missed:P1}); the windows drew {l.DrawnPerSecond:0.0} FPS, frames p50 {l.FrameP50Ms:0.0} ms, p99 {l.FrameP99Ms:0.0} ms{why}");

        // The frame's CPU: the main thread's and the engine's, added together while the engine is on the render thread.
        var cpu = process.MainThreadMs is { } mainThread ? mainThread + (process.EngineOnRenderThread ? process.EngineMs : 0) : double.NaN;
        var engineOn = process.EngineOnRenderThread ? " on the render thread" : "";
        // When the main thread has no time, cpu is NaN. NaN compares false, so a checked run fails
        // here and the detail reads n/a.
        Add($"the frame's CPU {FrameCpuMs:0} ms or less, the engine included",
            ReferenceOk(cpu <= FrameCpuMs),
            $"{Ms(cpu)}: main thread {Ms(process.MainThreadMs ?? double.NaN)}, engine {Ms(process.EngineMs)}{engineOn}{noteReference}");

        Add($"engine {EngineMs:0} ms or less per frame",
            ReferenceOk(process.EngineMs <= EngineMs),
            $"{Ms(process.EngineMs)}{engineOn}{noteReference}");

        Add($"stage model {StageModelMs:0} ms or less per frame",
            ReferenceOk(stage.ModelMeanMs <= StageModelMs),
            $"{Ms(stage.ModelMeanMs)} on average, at most {Ms(stage.ModelMaxMs)}{noteReference}");

        Add($"UI and data {UiAndDataMs:0} ms or less per frame (3 and 2), Godot's work around them counted in",
            ReferenceOk(process.RestMs <= UiAndDataMs),
            $"the rest of the main thread {Ms(process.RestMs)}{noteReference}");

        Add($"GPU {GpuMs:0} ms or less per frame",
            ReferenceOk(window.StageViewport.GpuMs + window.Window.GpuMs <= GpuMs),
            $"stage {Ms(window.StageViewport.GpuMs)}, window {Ms(window.Window.GpuMs)}{noteReference}");

        if (kind == ScenarioKind.Busy)
        {
            Add($"{MemoryMb:0} MB or less of private memory",
                ReferenceOk(process.Memory.PrivateMb <= MemoryMb),
                $"{process.Memory.PrivateMb:0} MB{noteReference}");
        }

        if (kind == ScenarioKind.Watching)
        {
            // The floor keeps the per-hour rate finite for a run of zero seconds.
            var hours = Math.Max(1e-9, l.Seconds / 3600);
            // Growth is measured from the run's start and may be negative. The format shows its
            // sign either way.
            var growth = process.Memory.PrivateMb - measurement.PrivateMbStart;
            Add($"memory growth (50 MB at most over 8 hours)",
                BudgetOutcome.Measured,
                $"{growth:+0.0;-0.0} MB over {l.Seconds / 60:0.0} min ({growth / hours:0.0} MB per hour)");
        }

        return checks;

        // NaN and infinite values print as n/a rather than as numbers.
        string Ms(double value) => double.IsFinite(value) ? value.ToString("0.00 ms", CultureInfo.InvariantCulture) : "n/a";
        // A software renderer's timings say nothing about the reference GPU, so these checks are
        // only measured there.
        BudgetOutcome SoftwareCheck(bool ok) => softwareRenderer ? BudgetOutcome.Measured : AuditOk(ok);
        // A check passes or fails only at the reference and on a hardware renderer. Either
        // condition failing makes it only measured.
        BudgetOutcome ReferenceOk(bool ok) => reference ? SoftwareCheck(ok) : BudgetOutcome.Measured;
        BudgetOutcome ReferenceTierOk(bool ok) => referenceTier ? SoftwareCheck(ok) : BudgetOutcome.Measured;

        void Add(FormattableString name, BudgetOutcome outcome, FormattableString detail) =>
            checks.Add(new BudgetCheck(name.ToString(CultureInfo.InvariantCulture), outcome,
                detail.ToString(CultureInfo.InvariantCulture)));

        // The scale applies to both axes. For example, 0.7 at 1366x768 is 956.2 x 537.6, about
        // 0.51 Mpx.
        double Pixels(double scale) => window.Width * scale * window.Height * scale / 1e6;
    }

    /// <summary>A thing the game decided about its own frames, the same on any machine.</summary>
    internal static BudgetOutcome AuditOk(bool ok) => ok ? BudgetOutcome.Pass : BudgetOutcome.Fail;

    /// <summary>Whether Godot's renderer is software: LLVMPIPE, SwiftShader, lavapipe and the Basic Render fallback
    /// are all CPU renderers that say so in the adapter string.</summary>
    public static bool SoftwareRenderer(string adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // This is a case-insensitive substring match, so any adapter string containing one of
        // these names counts as software.
        return adapter.Contains("llvmpipe", StringComparison.OrdinalIgnoreCase) ||
            adapter.Contains("lavapipe", StringComparison.OrdinalIgnoreCase) ||
            adapter.Contains("SwiftShader", StringComparison.OrdinalIgnoreCase) ||
            adapter.Contains("Basic Render", StringComparison.OrdinalIgnoreCase);
    }
}
