using System;
using System.Collections.Generic;
using AlteTor.App.Performance;
using AlteTor.Game.Dev.Probes;
using AlteTor.Game.Stage;
using AlteTor.Stage;
using Godot;

namespace AlteTor.Game.Dev;

// ----------------------------------------------------------------------------
// Metrics · how fast the game is actually drawn
// ----------------------------------------------------------------------------
//
// A measuring instrument, not something the game needs.
//
// Every `PeriodSeconds` it sums up the main loop, every visible top-level
// window, and the stage viewport a window hosts, and prints one line for the
// process followed by one line per window.
//
// Two ways of reading render times
// --------------------------------
//
// Under the multi-threaded render model the measured times are read once per
// report; under any other model they are read on every loop that drew a
// frame.
//
public partial class Metrics : Node
{
    // The lines of the last report: the process first, then one per window.
    public IReadOnlyList<string> LastLines => _lines;

    // How long one report covers.
    public double PeriodSeconds { get; init; } = 1;

    private ulong _lastTicks;
    private long _lastDrawn;
    private long _allocatedAfter;
    private TimeSpan _lastPause;
    private double _elapsed;

    private readonly LoopMeter _loop = new();
    private readonly List<Tracked> _windows = new();
    private readonly Distribution _frameSetup = new();
    private readonly List<string> _lines = new();
    private bool _readEveryFrame;

    // Baselines taken when a period starts: the report shows what changed
    // since then.
    private TimeSpan? _mainThreadAtStart;
    /// <summary>
    /// A gen-2 collection also collects gen 0, so it raises both counts.
    /// </summary>
    private int _gen0AtStart;
    private int _gen2AtStart;
    private PipelineCounts _pipelinesAtStart;

    // Raised after each report.
    public event Action? Reported;

    public override void _Ready()
    {
        // Keeps measuring while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        // Runs ahead of every other node's _Process.
        ProcessPriority = int.MinValue;

        // 2 is the multi-threaded model: there the render times are read once
        // per report, otherwise on every frame drawn.
        _readEveryFrame = ProjectSettings.GetSetting(
            "rendering/driver/threads/thread_model").AsInt32() != 2;

        Track();
        StartPeriod();

        // Taken after Track() and StartPeriod(), so their work is not part of the first loop's
        // interval.
        _lastTicks = Time.GetTicksUsec();
        _lastDrawn = Engine.GetFramesDrawn();
        _lastPause = GC.GetTotalPauseDuration();

        // What this thread has allocated so far; each loop counts from here.
        _allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
    }

    public override void _Process(double delta)
    {
        var ticks = Time.GetTicksUsec();

        // The window's own loop.
        var intervalMs = (ticks - _lastTicks) / 1000.0;
        _lastTicks = ticks;

        var drawn = Engine.GetFramesDrawn();
        // False on loops where the engine drew nothing, as in low-processor-usage mode.
        var frameAdvanced = drawn != _lastDrawn;
        _lastDrawn = drawn;

        var allocated = GC.GetAllocatedBytesForCurrentThread() - _allocatedAfter;

        // Time the runtime spent paused in GC since the last loop.
        var paused = GC.GetTotalPauseDuration();
        var gcPausedMs = (paused - _lastPause).TotalMilliseconds;
        _lastPause = paused;

        // Dropping a freed stage host drops its whole window too; a still-visible window comes
        // back as a new entry at the next Track().
        _windows.RemoveAll(tracked => tracked.Freed);

        // Render times are read here only when they are read every frame and
        // this loop drew one.
        var counterFrame = _readEveryFrame && frameAdvanced;

        // Whether any stage rendered during this loop.
        var answer = false;
        foreach (Tracked tracked in _windows)
            answer |= tracked.Sample(intervalMs, counterFrame);

        // The expected frame period comes from the first tracked window, with 0 Hz when none is
        // tracked.
        _loop.Add(new LoopSample(intervalMs, frameAdvanced, answer, allocated, gcPausedMs), FramePeriodMs());

        // The renderer's own count of CPU-side frame preparation.
        if (counterFrame) _frameSetup.Add(RenderingServer.GetFrameSetupTimeCpu());

        // Wall-clock from ticks rather than `delta`, which Engine.TimeScale scales.
        _elapsed += intervalMs / 1000.0;
        if (_elapsed >= PeriodSeconds)
        {
            // Report before Track(): a window hidden during the period still gets its line, and
            // Track() drops it only afterwards.
            Report();
            Track();
            StartPeriod();
        }

        // Closed here, so the next loop's `allocated` is just what it
        // allocated itself.
        _allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
    }

    /// <summary>
    /// Sums up the current period: the process as a whole and every tracked
    /// window with its stage.
    /// </summary>
    public (ProcessMetrics Process, IReadOnlyList<WindowMetrics> Windows) Measure()
    {
        // Not read-only: when times aren't read every frame, each call adds one more frame-setup
        // reading and one more reading per window to the current period, so calls outside a report
        // also enter its averages.
        LoopSummary loop = _loop.Summary();

        // `loops` is at least 1 even when nothing was recorded, so this never
        // divides by zero.
        var loops = Math.Max(1, loop.Loops);
        // For example, 30 frames drawn over 60 loops give 0.5, so a 2 ms frame setup counts as 1
        // ms per loop.
        var drawsPerLoop = (double)loop.Drawn / loops;

        // Read once per report when it isn't read every frame.
        if (!_readEveryFrame) _frameSetup.Add(RenderingServer.GetFrameSetupTimeCpu());

        // The window's own frame preparation, per loop.
        var cpuMs = OrZero(Average(_frameSetup)) * drawsPerLoop;

        // Stage draws happen off the loop, so their CPU time and the model
        // time are weighed by stage frames per loop.
        var modelMs = 0.0;

        // Windows, and stages
        var windows = new List<WindowMetrics>(_windows.Count);
        foreach (Tracked tracked in _windows)
        {
            WindowMetrics window = tracked.Read(_readEveryFrame);
            cpuMs += OrZero(window.Window.CpuMs) * drawsPerLoop;
            if (window.Stage is { } stage)
            {
                // For example, 30 stage frames over 60 loops give 0.5, so a 4 ms stage CPU time
                // counts as 2 ms per loop.
                var stageFramesPerLoop = (double)stage.Frames / loops;
                cpuMs += OrZero(window.StageViewport.CpuMs) * stageFramesPerLoop;
                modelMs += OrZero(stage.ModelMeanMs) * stageFramesPerLoop;
            }
            windows.Add(window);
        }

        // This thread's CPU since the period began, per loop. Null where the
        // platform doesn't expose it.
        var mainThreadNow = ThreadCpu.Now();
        // Null when either reading is missing, at the start or now.
        double? mainThreadMs = mainThreadNow is { } now && _mainThreadAtStart is { } then
            ? (now - then).TotalMilliseconds / loops
            : null;

        var pipelines = Pipelines();
        // Disposed when Measure returns, after PrivateMemorySize64 has been read.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return
        (
            new ProcessMetrics
            (
                loop,
                mainThreadMs,
                cpuMs,
                modelMs,

                // static memory, managed heap and the whole process, in MiB
                new MemoryReading
                (
                    Performance.GetMonitor(Performance.Monitor.MemoryStatic) / (1024.0 * 1024.0),
                    GC.GetTotalMemory(forceFullCollection: false) / (1024.0 * 1024.0),
                    process.PrivateMemorySize64 / (1024.0 * 1024.0)
                ),

                // collections during the period
                GC.CollectionCount(0) - _gen0AtStart,
                GC.CollectionCount(2) - _gen2AtStart,

                // pipeline compilations during the period
                new PipelineCounts
                (
                    pipelines.Canvas - _pipelinesAtStart.Canvas,
                    pipelines.Mesh - _pipelinesAtStart.Mesh,
                    pipelines.Surface - _pipelinesAtStart.Surface,
                    pipelines.Draw - _pipelinesAtStart.Draw,
                    pipelines.Specialization - _pipelinesAtStart.Specialization
                ),

                // nodes currently outside the tree
                (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount),
                !_readEveryFrame
            ),
            windows
        );
    }

    // Starts the samples over, so the next report covers only what follows.
    public void Restart()
    {
        Track();
        StartPeriod();

        // So the wait since the last loop doesn't count as one GC pause.
        _lastPause = GC.GetTotalPauseDuration();
        // … nor as the next loop's allocation.
        _allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
    }

    private void Report()
    {
        (ProcessMetrics process, IReadOnlyList<WindowMetrics> windows) = Measure();

        // The list behind LastLines is refilled in place, so a reference held from an earlier
        // report shows the new lines.
        _lines.Clear();
        _lines.Add(MetricsText.Line(process));

        // One line per window.
        foreach (WindowMetrics window in windows)
            _lines.Add(MetricsText.Line(window));

        foreach (string line in _lines)
            GD.Print(line);

        // LastLines already holds this report's lines when handlers run.
        Reported?.Invoke();
    }

    // The period one frame of the main window is expected to take, from the
    // first window's refresh rate, the low-processor-usage sleep and the FPS
    // cap.
    private double FramePeriodMs() => PresentationDeadline.WindowPeriodMs(
        _windows.Count > 0 ? _windows[0].RefreshHz : 0,
        OS.LowProcessorUsageMode ? OS.LowProcessorUsageModeSleepUsec / 1000.0 : 0,
        Engine.MaxFps);

    // ---- What to measure -------------------------------------------------

    // Drops windows that are gone or hidden, picks up the root and every
    // visible native, non-popup window, attaches each stage host to the window
    // it lives in, and reads each window's refresh rate.
    private void Track()
    {
        // Between reports, _Process drops only freed windows; hidden ones stay tracked until here.
        _windows.RemoveAll(tracked => tracked.Freed || !tracked.Shown);

        Window root = GetTree().Root;
        Follow(root);
        // `owned: false` also finds windows added from code, which have no owner. Embedded windows
        // draw inside their parent's viewport, so only native windows get a line.
        foreach (Node child in root.FindChildren("*", "Window", recursive: true, owned: false))
            if (child is Window descendant && !descendant.IsEmbedded() && !descendant.PopupWindow)
                Follow(descendant);

        foreach (Node node in GetTree().GetNodesInGroup("stage-hosts"))
            if (node is StageHost host && host.IsInsideTree() &&
                _windows.Find(tracked => ReferenceEquals(tracked.Window, host.GetWindow())) is { } match)
                match.Attach(host);

        // Read again each period, since a window can move to another screen.
        foreach (Tracked tracked in _windows) tracked.ReadRefreshRate();
    }

    private void Follow(Window window)
    {
        // Matched by reference, so following a window twice never adds a second entry.
        if (window.Visible && !_windows.Exists(tracked => ReferenceEquals(tracked.Window, window)))
            _windows.Add(new Tracked(window));
    }

    private void StartPeriod()
    {
        // Any time past PeriodSeconds is dropped, so each period starts at the loop that reported.
        _elapsed = 0;
        _loop.Reset();
        _frameSetup.Clear();
        foreach (Tracked tracked in _windows) tracked.Reset();
        // Can be null where the platform has no per-thread CPU time, and then the report shows
        // none.
        _mainThreadAtStart = ThreadCpu.Now();
        _gen0AtStart = GC.CollectionCount(0);
        _gen2AtStart = GC.CollectionCount(2);
        _pipelinesAtStart = Pipelines();
    }

    // ---------------------------------------------------------------------
    // Reading the monitors
    // ---------------------------------------------------------------------

    private static PipelineCounts Pipelines() => new(
        Count(Performance.Monitor.PipelineCompilationsCanvas),
        Count(Performance.Monitor.PipelineCompilationsMesh),
        Count(Performance.Monitor.PipelineCompilationsSurface),
        Count(Performance.Monitor.PipelineCompilationsDraw),
        Count(Performance.Monitor.PipelineCompilationsSpecialization));

    private static long Count(Performance.Monitor monitor) => (long)Performance.GetMonitor(monitor);

    // NaN when nothing was sampled.
    private static double Average(Distribution values) => values.Count == 0 ? double.NaN : values.Mean;
    /// <summary>
    /// Turns the NaN of an empty distribution, or any infinity, into 0, so the CPU and model sums
    /// stay finite.
    /// </summary>
    private static double OrZero(double value) => double.IsFinite(value) ? value : 0.0;

    /// <summary>
    /// One window being measured, and the stage viewport it hosts, if any.
    /// </summary>
    private sealed class Tracked
    {
        private StageMeter? _meter;
        private long _lastFrames;

        private readonly Distribution _windowCpu = new();
        private readonly Distribution _windowGpu = new();
        private readonly Distribution _stageCpu = new();
        private readonly Distribution _stageGpu = new();

        public Tracked(Window window)
        {
            Window = window;
            // The measured render times are only taken for viewports with this switched on.
            RenderingServer.ViewportSetMeasureRenderTime(window.GetViewportRid(), true);
        }

        public Window Window { get; }
        public StageHost? View { get; private set; }

        // The refresh rate of the screen the window is on, read in Track().
        public double RefreshHz { get; private set; }

        // The window, or the stage host attached to it, no longer exists.
        public bool Freed =>
            !GodotObject.IsInstanceValid(Window) ||
            View is { } host && !GodotObject.IsInstanceValid(host);

        /// <summary>
        /// A window removed from the tree counts as hidden even if its Visible flag is set.
        /// </summary>
        public bool Shown => Window.IsInsideTree() && Window.Visible;

        // A fresh meter and a fresh baseline for a newly attached stage host.
        public void Attach(StageHost view)
        {
            // Re-attaching the same host keeps its meter and frame baseline. A different host
            // replaces both.
            if (ReferenceEquals(View, view)) return;
            View = view;
            _meter = new StageMeter();
            // Baseline, so frames the host drew before it was attached don't count as a render in
            // the first Sample().
            _lastFrames = view.FramesRendered;
            RenderingServer.ViewportSetMeasureRenderTime(view.Viewport3D.GetViewportRid(), true);
        }

        public void ReadRefreshRate() => RefreshHz = DisplayServer.ScreenGetRefreshRate(Window.CurrentScreen);

        /// <summary>Called once every window tick; returns whether the stage rendered.</summary>
        public bool Sample(double intervalMs, bool readTimes)
        {
            var rendered = false;
            if (View is { } host && _meter is { } meter)
            {
                var frames = host.FramesRendered;
                rendered = frames != _lastFrames;
                _lastFrames = frames;

                meter.Add(new StageSample
                    (
                        intervalMs,
                        rendered,
                        host.Rate,
                        PresentationDeadline.PeriodMs(host.Rate, RefreshHz, host.FpsCap),
                        host.Scale3D,
                        rendered ? host.ModelMilliseconds : 0
                    ));
            }

            if (readTimes) ReadTimes(rendered);
            return rendered;
        }

        /// <summary>Sums up this window and its stage for the current period.</summary>
        public WindowMetrics Read(bool readEveryFrame)
        {
            // Without a per-frame signal, the stage times are read whenever a stage is attached.
            if (!readEveryFrame) ReadTimes(frameRendered: View is not null);

            Vector2I size = Window.Size;

            StageSummary? stage = _meter?.Summary();
            var windowTimes = new ViewportTimes(
                Metrics.Average(_windowCpu),
                Metrics.Average(_windowGpu));
            var stageTimes = new ViewportTimes(Metrics.Average(_stageCpu), Metrics.Average(_stageGpu));

            // The window's canvas draw calls.
            var renderer = RenderingServer.ViewportGetRenderInfo(
                Window.GetViewportRid(),
                RenderingServer.ViewportRenderInfoType.Canvas,
                RenderingServer.ViewportRenderInfo.DrawCallsInFrame);

            // The stage viewport's own counters; empty without a stage.
            Rid? stageViewport = View?.Viewport3D.GetViewportRid();
            RenderCounts stageRender = stageViewport.HasValue
                ? new RenderCounts(
                    Info(stageViewport.Value, RenderingServer.ViewportRenderInfo.DrawCallsInFrame),
                    Info(stageViewport.Value, RenderingServer.ViewportRenderInfo.ObjectsInFrame),
                    Info(stageViewport.Value, RenderingServer.ViewportRenderInfo.PrimitivesInFrame))
                : default;

            return new WindowMetrics(
                Window.GetWindowId(),
                size.X,
                size.Y,
                stage,
                windowTimes,
                stageTimes,
                renderer,
                stageRender);
        }

        public void Reset()
        {
            _meter?.Reset();
            _windowCpu.Clear();
            _windowGpu.Clear();
            _stageCpu.Clear();
            _stageGpu.Clear();
        }

        private void ReadTimes(bool frameRendered)
        {
            // Stage times are added only for frames the stage rendered, so loops without a stage
            // frame don't repeat its last reading.
            if (frameRendered && View is { } host)
            {
                var rid = host.Viewport3D.GetViewportRid();
                _stageCpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid));
                _stageGpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid));
            }
            var windowRid = Window.GetViewportRid();
            _windowCpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(windowRid));
            _windowGpu.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(windowRid));
        }

        /// <summary>
        /// The Visible counters cover the 3D scene of the stage viewport. The window's draw calls
        /// come from the Canvas counters.
        /// </summary>
        private static long Info(Rid viewport, RenderingServer.ViewportRenderInfo info) =>
            RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Visible, info);
    }
}
