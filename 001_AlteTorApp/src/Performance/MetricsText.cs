using System.Globalization;
using AlteTor.Core;
using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>A measurement the application has taken of itself.</summary>
public sealed record ScenarioMeasurement(
    ProcessMetrics Process,
    WindowMetrics Window,
    QualityTier Tier,
    double PrivateMbStart,
    double ProcessCpuPercent);

/// <summary>Turns a <see cref="ProcessMetrics"/> into the one line the [metrics] switch prints.</summary>
/// <remarks>
/// Kept here, apart from <see cref="ProcessMetrics"/> itself, because formatting is an
/// opinion about sentence order, how much precision a reader needs, and what to say when
/// a number has not been measured yet.
/// </remarks>
public static class MetricsText
{
    /// <summary>
    /// The line that shows in the performance log. One line, so that a reader can take the
    /// last matching line.
    /// </summary>
    public static string Line(ProcessMetrics metrics)
    {
        // Fails before any member of metrics is read.
        ArgumentNullException.ThrowIfNull(metrics);

        var loop = metrics.Loop;
        var memory = metrics.Memory;
        var pipelines = metrics.Pipelines;
        // Invariant culture keeps the decimal point a '.' whatever the thread culture is, so the
        // line reads the same on every machine. The nested calls to Ms format invariantly too.
        return string.Create(CultureInfo.InvariantCulture,
            $"[metrics] {loop.DrawnPerSecond:0.0} fps drawn of {loop.LoopsPerSecond:0.0} loops/s, " +
            $"{loop.DrawnWithoutStageFrame} drawn without a stage frame; " +
            $"frame time p50 {Ms(loop.FrameP50Ms, "0.0")}, p95 {Ms(loop.FrameP95Ms, "0.0")}, p99 {Ms(loop.FrameP99Ms, "0.0")}, " +
            $"max {Ms(loop.FrameMaxMs, "0.0")} ms, {loop.MissedDeadlines} of {loop.Deadlines} deadlines missed, " +
            $"{loop.Hitches} over {50d:0} ms; " +
            $"main thread {PerLoop(metrics.MainThreadMs)}: engine {Ms(metrics.EngineMs)}" +
            $"{(metrics.EngineOnRenderThread ? " on the render thread" : "")}, " +
            $"stage models {Ms(metrics.StageModelMs)}, the rest {Ms(metrics.RestMs)} (ui, data, godot); " +
            $"memory static {memory.StaticMb:0.0} MB, managed {memory.ManagedMb:0.0} MB, " +
            $"private {memory.PrivateMb:0.0} MB; " +
            $"alloc {loop.AllocatedMeanBytes / 1024d:0.0} KB per frame (max {loop.AllocatedMaxBytes / 1024d:0.0}), " +
            $"{loop.IdleAllocatedBytes / 1024d:0.0} KB on loops that drew nothing; " +
            $"gc {metrics.Gen0Collections} gen0, {metrics.Gen2Collections} gen2, " +
            $"pause {loop.GcPauseMs:0.00} ms (longest {loop.GcPauseMaxMs:0.00}); " +
            $"orphans {metrics.OrphanNodes}; " +
            $"pipelines canvas {pipelines.Canvas}, mesh {pipelines.Mesh}, surface {pipelines.Surface}, " +
            $"draw {pipelines.Draw}, specialization {pipelines.Specialization}");
    }

    /// <summary>One line per window: its loop, its stage, and what it costs on the GPU.</summary>
    /// <remarks>
    /// Printed under the aggregate line as <c>[metrics] window &lt;id&gt;, &lt;width&gt;x&lt;height&gt;: …</c>.
    /// Windows without a stage leave out the stage block.
    /// </remarks>
    public static string Line(WindowMetrics metrics)
    {
        // Fails before the id or size is read.
        ArgumentNullException.ThrowIfNull(metrics);

        // The prefix is built once so that both line shapes begin the same way.
        var head = string.Create(CultureInfo.InvariantCulture,
            $"[metrics] window {metrics.Id}, {metrics.Width}x{metrics.Height}: ");

        // Binds a non-null stage. Only the stage branch reads Stage3D and StageViewport, so a
        // window without a stage gets the short form.
        if (metrics.Stage is not { } stage)
        {
            return head + string.Create(CultureInfo.InvariantCulture,
                $"no stage; cpu window {Milliseconds(metrics.Window.CpuMs)}; " +
                $"gpu window {Milliseconds(metrics.Window.GpuMs)}; " +
                $"draw calls canvas {metrics.CanvasDrawCalls}");
        }

        return head + string.Create(CultureInfo.InvariantCulture,
            $"stage {Name(stage.Rate)}, scale {stage.Scale:0.00}, {stage.ScaleChanges} scale changes, " +
            $"{stage.FramesPerSecond:0.0} fps, {stage.MissedDeadlines} of {stage.Deadlines} deadlines missed, " +
            $"model {Milliseconds(stage.ModelMeanMs)} (max {Ms(stage.ModelMaxMs)}); " +
            $"cpu window {Milliseconds(metrics.Window.CpuMs)}, stage {Milliseconds(metrics.StageViewport.CpuMs)}; " +
            $"gpu window {Milliseconds(metrics.Window.GpuMs)}, stage {Milliseconds(metrics.StageViewport.GpuMs)}; " +
            $"draw calls canvas {metrics.CanvasDrawCalls}, stage {metrics.Stage3D.DrawCalls}; " +
            $"stage objects {metrics.Stage3D.Objects}, primitives {metrics.Stage3D.Primitives}");
    }

    /// <summary>The rate's name, as the line spells it.</summary>
    /// <remarks>
    /// These strings are the reader's language, not the enum's.
    /// </remarks>
    public static string Name(StageRate rate) => rate switch
    {
        StageRate.Full => "full",
        StageRate.Slow => "slow",
        StageRate.MostlyCovered => "mostly covered",
        StageRate.Quiet => "quiet",
        StageRate.Idle => "idle",
        StageRate.Stopped => "stopped",
        _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null),
    };

    /// <summary>
    /// A null or non-finite value gives a bare "n/a" without the unit. For example, 4.25 becomes
    /// "4.25 ms per loop".
    /// </summary>
    private static string PerLoop(double? milliseconds) =>
        milliseconds is { } value && double.IsFinite(value) ? Ms(value) + " ms per loop" : "n/a";

    /// <summary>
    /// The " ms" suffix is added only to a finite value, so "n/a" always stands alone.
    /// </summary>
    private static string Milliseconds(double value) =>
        double.IsFinite(value) ? Ms(value) + " ms" : "n/a";

    /// <summary>
    /// Returns "n/a" for NaN or infinity, so an unmeasured value never prints as "NaN" or "∞". The
    /// default format gives two decimals: 16.6667 becomes "16.67".
    /// </summary>
    private static string Ms(double value, string format = "0.00") =>
        double.IsFinite(value)
            ? value.ToString(format, CultureInfo.InvariantCulture)
            : "n/a";
}
