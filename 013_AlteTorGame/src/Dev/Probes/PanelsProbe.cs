/*
 * Drives the real window through a queue of measured phases and turns what they gathered into
 * report criteria. Build finds the shell, turns on render-time measurement for the stage and the
 * window, records window facts, then queues seven groups of steps through Then: input routing,
 * framing, the quiet stage, the low-scale golden frame, a soak, timed layouts and loop states. The
 * queued closures share their results through the private fields, and several install an
 * EveryFrame callback that samples once per loop until their phase ends. Conclude, and
 * ConcludeTimings through it, read those fields back into pass, fail or measured criteria.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Text.Json.Nodes;
using AlteTor.App.Theming;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Stage.Probes;
using AlteTor.Game.Theme;
using AlteTor.Stage;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Dev.Probes;

/// <summary>The S17 measurement, run from the real window and its four panels: input routing,
/// framing, the quiet stage, the golden frame at the lowest 3D scale and the frame timings.</summary>
public partial class PanelsProbe : ProbeScript
{
    /// <summary>
    /// The 3D scales each scaling mode is stepped through in QueueTimed; the bilinear steps also
    /// give the pixel counts for the fit in ConcludeTimings.
    /// </summary>
    private static readonly double[] Scales = [1, 0.85, 0.7, 0.5];
    /// <summary>
    /// PhaseSeconds bounds each Measure phase, QuietSeconds the quiet phase, and LowestScale is the
    /// scale of the golden-frame capture.
    /// </summary>
    private const double PhaseSeconds = 3, QuietSeconds = 4, LowestScale = 0.5;
    /// <summary>
    /// Tolerance per axis, in layout pixels, for the projected focus to count as centred; Framed
    /// checks X and Y separately.
    /// </summary>
    private const float CentredPx = 2f;
    private const QualityTier Tier = QualityTier.Medium;

    private StageShell? _shell;
    /// <summary>
    /// One text line per probed spot; _stageInputs counts every GUI event the stage receives, and
    /// _routingOk starts true and is only ever ANDed down, so one leaking spot fails the whole
    /// criterion.
    /// </summary>
    private readonly List<string> _routing = [];
    private int _stageInputs;
    private bool _routingOk = true, _controlReached;
    /// <summary>
    /// _framing collects one text entry per checked layout, and _framed is ANDed the same way as
    /// _routingOk.
    /// </summary>
    private string _framing = "";
    private bool _framed = true;
    /// <summary>
    /// Quiet-phase counters: stage frames and window frames since the phase began, loops where the
    /// stage viewport was set to redraw, all loops, the wall time and the process CPU.
    /// </summary>
    private int _quietRenders, _quietViolations, _quietLoops;
    private long _quietDrawn;
    private double _quietSeconds;
    private TimeSpan _quietCpu;
    /// <summary>
    /// Orbit line widths at the lowest and full scale; null until measured or when no line was
    /// found, which Px reports as such.
    /// </summary>
    private double? _lowWidth, _fullWidth;
    private Sample? _sample;
    /// <summary>
    /// Reset at the start of the quiet phase and of each Measure phase; their end conditions and
    /// elapsed times are taken against it.
    /// </summary>
    private double _phaseStart;
    /// <summary>
    /// Samples keyed by phase name; a repeated name replaces the earlier sample.
    /// </summary>
    private readonly Dictionary<string, Sample> _samples = [];
    /// <summary>
    /// Stage pixel counts of the bilinear phases, keyed by the same names as _samples so
    /// ConcludeTimings can pair them.
    /// </summary>
    private readonly Dictionary<string, double> _bilinearPixels = [];

    /// <summary>
    /// Dereferences _shell, so it can only be used once Build has set it.
    /// </summary>
    private StageHost Stage => _shell!.Stage;

    public override string ProbeName => "s17";

    protected override void Build()
    {
        _shell = GetTree().Root.GetNode<Main>("Main").Shell;
        // Low processor usage mode lets the engine skip redraws when nothing changed, which is the
        // condition the quiet-stage criterion measures.
        OS.LowProcessorUsageMode = true;
        Stage.FixedUniverseTime = ProbeUniverseTime;
        // Every GUI event reaching the stage bumps this counter; routing compares it before and
        // after each injected click or wheel step.
        Stage.GuiInput += _ => _stageInputs++;
        // Both viewports need measuring switched on before the measured render time getters read
        // in Measure have anything to return.
        RenderingServer.ViewportSetMeasureRenderTime(Stage.Viewport3D.GetViewportRid(), true);
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        var geometry = _shell.Layout.Geometry;
        // The window size comes from the layout's geometry, the physical size from the OS window;
        // contentScale relates the two.
        Report.Set("window", $"{geometry.Window.Width:0}x{geometry.Window.Height:0}");
        var physical = GetWindow().Size;
        Report.Set("physical", $"{physical.X}x{physical.Y}");
        Report.Set("contentScale", Host.ContentScale);
        Report.Set("zones", geometry.Zones.Count);
        Report.Set("floating", geometry.Floating.Count);
        Report.Set("threadModel",
            ProjectSettings.GetSetting("rendering/driver/threads/thread_model").AsInt32());
        Report.Set("vsync", DisplayServer.WindowGetVsyncMode().ToString());

        QueueRouting();
        QueueFraming();
        QueueQuiet();
        QueueLowScale();
        // The callback requests a stage render each time Soak invokes it, between the low-scale
        // captures and the timed phases.
        Soak(_ => Stage.RequestRender());
        QueueTimed();
        QueueStates();
    }

    protected override void Conclude()
    {
        Report.Criterion(
            "injected clicks and wheel steps on panels never reach the stage",
            _routingOk && _controlReached ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            string.Join("; ", _routing));
        Report.Criterion(
            "the off-axis frustum frames the focus in the middle of the unobstructed area",
            _framed ? ProbeOutcome.Pass : ProbeOutcome.Fail, _framing);
        // Stage frames allowed in the quiet window: the quiet target rate times its duration, plus
        // one for a tick at the boundary. Example: a target of 2 fps over 4.0 s allows 9 frames.
        var limit = StageBudget.TargetFps(StageRate.Quiet) * _quietSeconds + 1;
        Report.Criterion(
            "a quiet stage renders only on its ticks, its viewport never redraws between them "
            + "and the window draws nothing else (no RenderingServer writes between ticks)",
            _quietViolations == 0 && _quietRenders <= limit && _quietDrawn <= _quietRenders + 1
                ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            string.Create(CultureInfo.InvariantCulture,
                $"{_quietRenders} stage frames in {_quietSeconds:0.0} s (at most {limit:0}), "
                + $"{_quietDrawn} window frames, {_quietViolations} loop iterations with the "
                + $"viewport set to redraw, {_quietLoops} loop iterations"));
        // Process CPU seconds per wall second; the floor avoids dividing by zero if the quiet
        // phase never ran. Example: 0.2 s of CPU over 4 s is 20 % of one core, 2.5 % of an 8-core
        // machine.
        var ownCpu = _quietCpu.TotalSeconds / Math.Max(1e-6, _quietSeconds);
        var cores = System.Environment.ProcessorCount;
        Report.Set("quietCpuPercent", ownCpu * 100 / cores);
        Report.Criterion(
            "a quiet stage under 3% CPU (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Create(CultureInfo.InvariantCulture,
                $"{ownCpu * 100 / cores:0.0} % of the machine's {cores} logical cores "
                + $"({ownCpu * 100:0} % of one core) over {_quietSeconds:0.0} s"));
        Report.Criterion(
            "golden frame at the Low tier's lowest 3D scale (FXAA, no glow): orbit lines at "
            + "least 1.5 px wide",
            _lowWidth >= 1.5 ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            string.Create(CultureInfo.InvariantCulture,
                $"{Px(_lowWidth)} at scale {LowestScale:0.00}, {Px(_fullWidth)} at 1.00"));
        ConcludeTimings();
    }

    private void QueueRouting()
    {
        Then(() =>
        {
            var geometry = _shell!.Layout.Geometry;
            var spots = new List<(string Place, Vector2 At)>();
            // Probe points 24 px inside the right zone's bottom-left corner, near each floating
            // group's top-left edge and three quarters along the status bar; spots exist only for
            // panels the geometry has.
            if (geometry.Zones.TryGetValue(ZoneSide.Right, out var zone))
                spots.Add(("right zone", new Vector2((float)zone.X + 24, (float)zone.Bottom - 24)));
            foreach (var (_, floating) in geometry.Floating)
                spots.Add(("floating group", new Vector2((float)floating.X + 24, (float)floating.Y + 6)));
            var bar = geometry.StatusBar;
            spots.Add(("status bar", new Vector2(
                (float)(bar.X + bar.Width * 0.75), (float)(bar.Y + bar.Height / 2))));

            foreach (var (place, at) in spots)
            {
                var before = _stageInputs;
                var distance = Stage.Rig.TargetDistance;
                Click(at);
                Wheel(at, MouseButton.WheelUp);
                var leaked = _stageInputs - before;
                // A leaked wheel step would move the rig's target distance; the relative 1e-6
                // tolerance ignores float noise at any distance.
                var zoomed = Math.Abs(Stage.Rig.TargetDistance - distance) > 1e-6 * distance;
                _routingOk &= leaked == 0 && !zoomed;
                _routing.Add($"{place}: {leaked} events reached the stage{(zoomed ? ", it zoomed" : "")}");
            }

            var open = geometry.Unobstructed;
            // A point inside the unobstructed area, 60 px left of its right edge and 90 px below
            // its top, where input should reach the stage.
            var openMiddle = new Vector2((float)(open.Right - 60), (float)(open.Y + 90));
            var beforeOpen = _stageInputs;
            var openDistance = Stage.Rig.TargetDistance;
            // Up then down, so a zoom that does reach the stage roughly cancels; any remaining
            // change is flown back so later phases start at the same distance.
            Wheel(openMiddle, MouseButton.WheelUp);
            Wheel(openMiddle, MouseButton.WheelDown);
            // Control case: if nothing reaches the open stage, the injection itself does not work
            // and the routing criterion fails instead of passing vacuously.
            _controlReached = _stageInputs > beforeOpen;
            _routing.Add($"open stage: {_stageInputs - beforeOpen} events reached it (control)");
            if (Math.Abs(Stage.Rig.TargetDistance - openDistance) > 1e-6 * openDistance)
                Stage.Rig.FlyTo(Stage.Rig.FocusRadius, openDistance, 0);
        }, null, 3);
    }

    private void Click(Vector2 at)
    {
        // Layout coordinates are scaled by the content scale into the window's pixels before being
        // pushed; the motion event first moves the hover to the spot before the press.
        var position = at * Host.ContentScale;
        Push(new InputEventMouseMotion { Position = position, GlobalPosition = position });
        Push(new InputEventMouseButton
        {
            Position = position,
            GlobalPosition = position,
            ButtonIndex = MouseButton.Left,
            Pressed = true,
            ButtonMask = MouseButtonMask.Left,
        });
        Push(new InputEventMouseButton
        {
            Position = position,
            GlobalPosition = position,
            ButtonIndex = MouseButton.Left,
            Pressed = false,
        });
    }

    private void Wheel(Vector2 at, MouseButton wheel)
    {
        var position = at * Host.ContentScale;
        Push(new InputEventMouseMotion { Position = position, GlobalPosition = position });
        // A wheel step is sent as a press followed by a release of the wheel button, each with a
        // factor of one step.
        foreach (var pressed in new[] { true, false })
            Push(new InputEventMouseButton
            {
                Position = position,
                GlobalPosition = position,
                ButtonIndex = wheel,
                Pressed = pressed,
                Factor = 1,
            });
    }

    /// <summary>
    /// Pushing into the root viewport sends the events through the same GUI routing as real input.
    /// </summary>
    private void Push(InputEvent @event) => GetTree().Root.PushInput(@event);

    private void QueueFraming()
    {
        // Checks the default layout, then with panels collapsed, then toggles the collapse back so
        // later phases see the default layout.
        Then(() => Stage.RequestRender(), () => Framed("default layout"), 30);
        Then(() => _shell!.Layout.ToggleCollapseAll(), () => Framed("panels collapsed"), 30);
        Then(() => _shell!.Layout.ToggleCollapseAll(), null, 10);
    }

    private void Framed(string layout)
    {
        var usable = _shell!.Layout.Geometry.Unobstructed;
        // Centre of the unobstructed area, the point the off-axis frustum should project the focus
        // onto.
        var centre = new Vector2((float)(usable.X + usable.Width / 2), (float)(usable.Y + usable.Height / 2));
        // A null projection means the focus is off the screen; that alone fails framing for all
        // layouts.
        if (Stage.ProjectionOf(Stage.Focus) is not { } projection)
        {
            _framed = false;
            _framing += $"{layout}: the focus is off the screen; ";
            return;
        }
        // Example: a centre at (640, 360) and the focus at (641.5, 359) give +1.5 and −1.0 px,
        // both within CentredPx.
        var offset = projection.Position - centre;
        _framed &= Math.Abs(offset.X) <= CentredPx && Math.Abs(offset.Y) <= CentredPx;
        _framing += string.Create(CultureInfo.InvariantCulture,
            $"{layout}: focus {offset.X:+0.0;-0.0} px, {offset.Y:+0.0;-0.0} px from the centre "
            + $"of {usable.Width:0}×{usable.Height:0}; ");
    }

    private void QueueQuiet()
    {
        var waitStart = 0.0;
        // Waits until the stage reports the quiet rate, or 20 s pass; after a timeout the phase
        // still runs, but violations count only in loops where the rate is quiet.
        Then(() => waitStart = Now(), () => Stage.Rate == StageRate.Quiet || Now() - waitStart > 20, null);
        Then(() =>
        {
            _phaseStart = Now();
            var renders = Stage.FramesRendered;
            var drawn = Engine.GetFramesDrawn();
            // Process CPU at the start; the finish step subtracts it to leave the phase's own CPU
            // time.
            _quietCpu = ProcessCpu();
            EveryFrame = _ =>
            {
                _quietLoops++;
                if (Stage.Rate == StageRate.Quiet
                    && Stage.Viewport3D.RenderTargetUpdateMode == SubViewport.UpdateMode.Always)
                    _quietViolations++;
                // Overwritten each loop, so at the end these hold the totals since the phase
                // began.
                _quietRenders = (int)(Stage.FramesRendered - renders);
                _quietDrawn = Engine.GetFramesDrawn() - drawn;
            };
        }, () => Now() - _phaseStart >= QuietSeconds, () =>
        {
            EveryFrame = null;
            _quietSeconds = Now() - _phaseStart;
            _quietCpu = ProcessCpu() - _quietCpu;
        });
    }

    private void QueueLowScale()
    {
        // The Low tier's look for the current renderer, read once when the steps are queued,
        // together with the stage's current MSAA, screen-space AA and glow so the last step can
        // restore them.
        var look = StageQuality.For(QualityTier.Low, StageQuality.RendererOf(RenderingServer.GetCurrentRenderingMethod()));
        var environment = Stage.World.GetNode<WorldEnvironment>("Environment").Environment;
        var msaa = Stage.Viewport3D.Msaa3D;
        var screen = Stage.Viewport3D.ScreenSpaceAA;
        var glow = environment.GlowEnabled;
        Then(() =>
        {
            // Reproduces the Low look: MSAA off, FXAA only when the look asks for it, and the
            // look's glow setting.
            Stage.Viewport3D.Msaa3D = Viewport.Msaa.Disabled;
            if (look.Antialiasing == StageAntialiasing.Fxaa)
                Stage.Viewport3D.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Fxaa;
            environment.GlowEnabled = look.Glow;
        }, null, 0);
        // For each scale, one capture with orbits and one without; the difference isolates the
        // orbit lines for LineWidth.
        foreach (var scale in new[] { LowestScale, 1.0 })
        {
            var with = Array.Empty<byte>();
            Then(() => { Stage.ScaleOverride = scale; ShowOrbits(true); Stage.RequestRender(); }, () =>
            {
                var captured = CaptureImage(Stage.Viewport3D);
                with = captured.GetData();
                // Only the lowest-scale frame is saved as an image, named after the renderer.
                if (scale == LowestScale)
                    captured.SavePng(FilePath($"s17-low-scale-{Report.Renderer}.png"));
            }, 4);
            Then(() => { ShowOrbits(false); Stage.RequestRender(); }, () =>
            {
                var captured = CaptureImage(Stage.Viewport3D);
                var width = LineWidth.Across(
                    Added(with, captured.GetData()), captured.GetWidth(), captured.GetHeight());
                if (scale == LowestScale) _lowWidth = width;
                else _fullWidth = width;
                // Orbits are shown again so the next scale and later phases start with them
                // visible.
                ShowOrbits(true);
            }, 4);
        }
        Then(() =>
        {
            Stage.Viewport3D.Msaa3D = msaa;
            if (Stage.Viewport3D.ScreenSpaceAA != screen) Stage.Viewport3D.ScreenSpaceAA = screen;
            environment.GlowEnabled = glow;
            // Clearing the override returns the stage to its own scale after the captures.
            Stage.ScaleOverride = null;
            Stage.RequestRender();
        }, null, 2);
    }

    private void ShowOrbits(bool visible)
    {
        // Orbit segments are the pass's own contribution above the bare scene, so hiding them
        // and comparing subtracts everything else.
        foreach (var mesh in Stage.World.GetChildren(false).OfType<MeshInstance3D>())
            if (mesh.Name.ToString().StartsWith("Orbit", StringComparison.Ordinal)) mesh.Visible = visible;
    }

    /// <summary>
    /// Per-pixel luma gained with the orbits shown, assuming RGBA8 buffers of equal size with four
    /// bytes per pixel.
    /// </summary>
    private static float[] Added(byte[] with, byte[] without)
    {
        var added = new float[with.Length / 4];
        // Rec. 709 luma weights, scaled to 0–1.
        float Luma(byte[] rgba, int i) =>
            (0.2126f * rgba[i * 4] + 0.7152f * rgba[i * 4 + 1] + 0.0722f * rgba[i * 4 + 2]) / 255f;
        for (var i = 0; i < added.Length; i++)
            added[i] = Math.Max(0, Luma(with, i) - Luma(without, i));
        return added;
    }

    private void QueueTimed()
    {
        // Filled by the first phase's setup when it runs, so the later setups, which run after it,
        // see the surfaces.
        var glass = new List<GlassSurface>();
        var shown = Stage.SelfModulate;

        // Phases build on each other: all panels, then glass surfaces made solid without blur,
        // then the chrome hidden, then the stage's copy into the window made transparent.
        Measure("four panels", () => glass.AddRange(Descendants(_shell!).OfType<GlassSurface>()));
        Measure("four panels without blur", () =>
        {
            foreach (var surface in glass.Where(surface => surface.Look.Kind == SurfaceKind.Glass))
            {
                // The meta tag marks which surfaces this probe made solid, so the next phase
                // restores only those.
                surface.SetMeta("probeBlur", true);
                surface.SolidBody = true;
            }
        });
        Measure("bare stage", () =>
        {
            foreach (var surface in glass.Where(surface => surface.HasMeta("probeBlur")))
                surface.SolidBody = false;
            SetChrome(false);
        });
        Measure("bare stage without its copy into the window", () =>
            Stage.SelfModulate = GamePalette.WithAlpha(shown, 0f));

        // The Compatibility renderer offers only bilinear 3D scaling, so FSR modes are stepped
        // only on the other renderers.
        var modes = Report.Renderer == "gl_compatibility"
            ? new[] { Viewport.Scaling3DModeEnum.Bilinear }
            : [Viewport.Scaling3DModeEnum.Bilinear, Viewport.Scaling3DModeEnum.Fsr, Viewport.Scaling3DModeEnum.Fsr2];
        foreach (var mode in modes)
            foreach (var scale in Scales)
            {
                var name = string.Create(CultureInfo.InvariantCulture, $"bare stage, {mode} at {scale:0.00}");
                Measure(name, () =>
                {
                    // Restores the stage's visibility hidden by the phase before the first step.
                    Stage.SelfModulate = shown;
                    // The change's own cost, recorded apart from the steady state it precedes.
                    var change = Stopwatch.StartNew();
                    Stage.Viewport3D.Scaling3DMode = mode;
                    Stage.Viewport3D.Scaling3DScale = (float)scale;
                    var changed = change.Elapsed.TotalMilliseconds;
                    Stage.ScaleOverride = scale;
                    // The setter's timing is returned only when the render thread is not separate;
                    // otherwise null leaves the step's change not measured.
                    return !RenderThreadSeparate ? changed : null;
                }, step: true);
                // Evaluated at queue time, so the pixel count uses the stage viewport's size as it
                // is when QueueTimed runs.
                if (mode == Viewport.Scaling3DModeEnum.Bilinear) _bilinearPixels[name] = StagePixels(scale);
            }
        // Restores bilinear scaling, the stage's own scale and the chrome after the timed steps.
        Then(() =>
        {
            Stage.Viewport3D.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
            Stage.ScaleOverride = null;
            SetChrome(true);
        }, null, 5);
    }

    private void QueueStates()
    {
        // Full rate requests a stage render every loop; quiet leaves renders to the stage's own
        // ticks; stopped also covers the stage, and the last step uncovers it.
        Measure("loop, full rate (four panels)", () => { });
        Measure("loop, quiet (four panels)", () => { }, full: false);
        Measure("loop, stopped (four panels)", () => Stage.Covered = true, full: false);
        Then(() => Stage.Covered = false, null, 2);
    }

    /// <summary>The 3D pixels the stage renders at a given scale, for the pixel fit.</summary>
    private double StagePixels(double scale)
    {
        var size = Stage.Viewport3D.Size;
        // Each axis is rounded separately. Example: 1280×720 at 0.7 gives 896×504, 451,584 pixels.
        return Math.Round(size.X * scale) * Math.Round(size.Y * scale);
    }

    /// <summary>
    /// Wraps a setup that changes nothing to measure, so the phase records no change time.
    /// </summary>
    private void Measure(string name, Action setup, bool full = true)
        => Measure(name, () => { setup(); return null; }, full);

    private void Measure(string name, Func<double?> setup, bool full = true, bool step = false)
    {
        Then(() =>
        {
            // The setup runs before the sample is created, so the starting counters and thread CPU
            // already include the change.
            var change = setup();
            var sample = new Sample(Stage.FramesRendered, Engine.GetFramesDrawn(),
                ThreadCpu.Now(), change, step);
            var lastRendered = Stage.FramesRendered;
            // With a separate render thread the measured getters are not read; those readings stay
            // NaN, and Mean skips them.
            var getters = !RenderThreadSeparate;
            var stage = Stage.Viewport3D.GetViewportRid();
            var window = GetViewport().GetViewportRid();
            _samples[name] = sample;
            _sample = sample;
            _phaseStart = Now();
            EveryFrame = delta =>
            {
                if (full) Stage.RequestRender();
                // Stage timings are read only when the stage rendered a new frame since the last
                // loop, so quiet loops don't repeat an old measurement.
                var rendered = Stage.FramesRendered != lastRendered;
                lastRendered = Stage.FramesRendered;
                sample.Add(delta, new Reading(
                    rendered && getters ? RenderingServer.ViewportGetMeasuredRenderTimeGpu(stage) : double.NaN,
                    rendered && getters ? RenderingServer.ViewportGetMeasuredRenderTimeCpu(stage) : double.NaN,
                    getters ? RenderingServer.ViewportGetMeasuredRenderTimeGpu(window) : double.NaN,
                    getters ? RenderingServer.ViewportGetMeasuredRenderTimeCpu(window) : double.NaN,
                    getters ? RenderingServer.GetFrameSetupTimeCpu() : double.NaN,
                    Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000));
            };
        }, () => Now() - _phaseStart >= PhaseSeconds, () =>
        {
            EveryFrame = null;
            var sample = _samples[name];
            // Rates are taken over the phase's measured wall time and the frame counters at its
            // end.
            sample.Finish(Now() - _phaseStart, Stage.FramesRendered, Engine.GetFramesDrawn());
            Report.Rows("phases").Add(new JsonObject
            {
                ["phase"] = name,
                ["stageGpuMs"] = ProbeReport.Number(sample.StageGpu),
                ["stageCpuMs"] = ProbeReport.Number(sample.StageCpu),
                ["windowGpuMs"] = ProbeReport.Number(sample.WindowGpu),
                ["windowCpuMs"] = ProbeReport.Number(sample.WindowCpu),
                ["frameSetupCpuMs"] = ProbeReport.Number(sample.FrameSetupCpu),
                ["mainThreadCpuMs"] = sample.MainThread is { } main ? ProbeReport.Number(main) : null,
                ["processMs"] = ProbeReport.Number(sample.Process),
                ["loopsPerSecond"] = sample.LoopsPerSecond,
                ["framesPerSecond"] = sample.DrawnPerSecond,
                ["stageFramesPerSecond"] = sample.StagePerSecond,
                ["medianFrameMs"] = sample.MedianFrame,
                ["stepChangeCpuMs"] = sample.Change is { } changeMs ? ProbeReport.Number(changeMs) : null,
                ["stepFirstFramesGpuMs"] = sample.FirstFramesExtraGpu is { } extra ? ProbeReport.Number(extra) : null,
                ["stepLongestFrameOverMedianMs"] =
                    sample.LongestFirstFrameOver is { } longest ? ProbeReport.Number(longest) : null,
            });
        });
    }

    private void ConcludeTimings()
    {
        var fourPanels = SampleOf("four panels");
        var bare = SampleOf("bare stage");
        var noBlur = SampleOf("four panels without blur");
        var pixelBudget = StageBudget.PixelBudget(Tier);

        var steps = new List<(double Pixels, double Milliseconds)>();
        // Pairs each bilinear step's pixel count with its mean stage GPU time, dropping steps
        // without a finite reading.
        steps.AddRange(
            from pair in _bilinearPixels
            select (Pixels: pair.Value, Milliseconds: _samples[pair.Key].StageGpu) into step
            where double.IsFinite(step.Milliseconds)
            select step);
        // A null split is reported as the getters being off.
        var split = PixelSplit.Fit(steps);
        var fit = split is { } s
            ? string.Create(CultureInfo.InvariantCulture,
                $"pixel-bound {s.PixelMs(pixelBudget):0.00} ms at {pixelBudget / 1e6:0.0} Mpx "
                + $"({s.MsPerMegapixel:0.00} ms per Mpx), fixed {s.FixedMs:0.00} ms")
            : "no split (the getters were off)";
        Report.Criterion(
            "stage ≤ 10 ms of GPU at the Medium tier: pixel-bound part ≤ 6 ms at its 0.5 Mpx "
            + "budget, fixed part ≤ 4 ms (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Create(CultureInfo.InvariantCulture,
                $"stage {Ms(fourPanels?.StageGpu)} with four panels at the tier's scale "
                + $"({Stage.Scale3D:0.00}); over the bilinear steps {fit}"));
        Report.Criterion(
            "UI ≤ 2 ms of GPU, the two blur copies included: the window with four panels minus "
            + "the bare stage's (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Create(CultureInfo.InvariantCulture,
                $"{Ms((fourPanels?.WindowGpu ?? double.NaN) - (bare?.WindowGpu ?? double.NaN))} "
                + $"({Ms(fourPanels?.WindowGpu)} with four panels, {Ms(noBlur?.WindowGpu)} without the blur, "
                + $"{Ms(bare?.WindowGpu)} bare)"));
        Report.Criterion(
            "main-thread total ≤ 13 ms with the engine, the engine ≤ 5 ms (canvas recording, 3D "
            + "cull and submit, per viewport), four panels (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Create(CultureInfo.InvariantCulture,
                $"main thread {Ms(fourPanels?.MainThread)} of CPU per frame; engine: window "
                + $"{Ms(fourPanels?.WindowCpu)}, stage {Ms(fourPanels?.StageCpu)}, frame setup "
                + $"{Ms(fourPanels?.FrameSetupCpu)}; Godot's process time {Ms(fourPanels?.Process)} "
                + $"(vsync waits included)"));
        Report.Criterion(
            "a step change under 8 ms: the reallocation in the setter plus the extra GPU of the "
            + "first frames (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Join("; ", _samples.Where(pair => pair.Value.Step).Select(pair =>
                string.Create(CultureInfo.InvariantCulture,
                    $"{pair.Key["bare stage, ".Length..]}: {Ms(pair.Value.Change)} + "
                    + $"{Ms(pair.Value.FirstFramesExtraGpu)} (longest first frame "
                    + $"{Ms(pair.Value.LongestFirstFrameOver)} over the median)"))));
        Report.Criterion(
            "60 FPS; the loop rate per state (the reference laptop's numbers count)",
            ProbeOutcome.Measured,
            string.Join("; ", _samples.Where(pair => !pair.Value.Step).Select(pair =>
                string.Create(CultureInfo.InvariantCulture,
                    $"{pair.Key}: {pair.Value.DrawnPerSecond:0.0} frames/s, {pair.Value.StagePerSecond:0.0} "
                    + $"stage frames/s, {pair.Value.LoopsPerSecond:0.0} loops/s"))));
        Report.Set("readsGetters", !RenderThreadSeparate);
    }

    private Sample? SampleOf(string name) => _samples.GetValueOrDefault(name);

    /// <summary>One frame's render timings of the stage and the window, the frame setup
    /// and Godot's process time, in milliseconds.</summary>
    private readonly record struct Reading(
        double StageGpu, double StageCpu, double WindowGpu, double WindowCpu,
        double FrameSetupCpu, double Process);

    /// <summary>What one phase's plain frames measured, in milliseconds off the engine's
    /// getters and of the main thread, and what it cost to switch into it.</summary>
    private sealed class Sample(
        long stageFrames, long drawnFrames, TimeSpan? mainStart, double? change, bool step)
    {
        /// <summary>
        /// How many frames after a step change count as its first frames.
        /// </summary>
        private const int FirstFrames = 3;
        /// <summary>
        /// Frame durations in milliseconds, one per loop, alongside the readings taken in the same
        /// loop.
        /// </summary>
        private readonly List<double> _frames = [];
        private readonly List<Reading> _readings = [];

        public bool Step => step;
        public double? Change => change;
        public double StageGpu => Mean(reading => reading.StageGpu);
        public double StageCpu => Mean(reading => reading.StageCpu);
        public double WindowGpu => Mean(reading => reading.WindowGpu);
        public double WindowCpu => Mean(reading => reading.WindowCpu);
        public double FrameSetupCpu => Mean(reading => reading.FrameSetupCpu);
        public double Process => Mean(reading => reading.Process);
        public double? MainThread { get; private set; }
        public double LoopsPerSecond { get; private set; }
        public double DrawnPerSecond { get; private set; }
        public double StagePerSecond { get; private set; }
        public double MedianFrame => ProbeScript.Percentile(_frames, 0.5);
        /// <summary>How far the first frames' stage GPU time rose above the median; null
        /// outside a step or without enough measured frames.</summary>
        public double? FirstFramesExtraGpu { get; private set; }
        public double? LongestFirstFrameOver { get; private set; }

        public void Add(double delta, Reading reading)
        {
            _frames.Add(delta * 1000);
            _readings.Add(reading);
        }

        public void Finish(double seconds, long stageFramesNow, long drawnNow)
        {
            // The floor keeps the rates finite for a phase that ended at once.
            var elapsed = Math.Max(1e-6, seconds);
            LoopsPerSecond = _frames.Count / elapsed;
            DrawnPerSecond = (drawnNow - drawnFrames) / elapsed;
            StagePerSecond = (stageFramesNow - stageFrames) / elapsed;
            // Main-thread CPU per loop; null when the thread CPU time is unavailable at either end
            // or no frames were recorded.
            MainThread = ThreadCpu.Now() is { } end && mainStart is { } start && _frames.Count > 0
                ? (end - start).TotalMilliseconds / _frames.Count : null;
            // Non-step phases, and steps with no more frames than FirstFrames, leave the step
            // fields null.
            if (!step || _frames.Count <= FirstFrames) return;
            // Example: frames of 30, 25, 18, 16, 16, 16 ms have a median of 17 ms, so the longest
            // first frame is 13 ms over it.
            LongestFirstFrameOver = _frames.Take(FirstFrames).Max() - MedianFrame;
            var finite = _readings.Select(reading => reading.StageGpu).Where(double.IsFinite).ToList();
            if (finite.Count > FirstFrames)
                FirstFramesExtraGpu = finite.Take(FirstFrames).Max() - ProbeScript.Percentile(finite, 0.5);
        }

        private double Mean(Func<Reading, double> value)
        {
            // Non-finite readings are dropped; a phase with none gives NaN.
            var finite = _readings.Select(value).Where(double.IsFinite).ToList();
            return finite.Count == 0 ? double.NaN : finite.Average();
        }
    }

    private void SetChrome(bool visible)
    {
        // Hides or shows the workspace, status bar, HUD and labels together, leaving only the
        // stage.
        _shell!.Workspace.Visible = visible;
        _shell.StatusBar.Visible = visible;
        _shell.Hud.Visible = visible;
        _shell.Labels.Visible = visible;
    }

    /// <summary>
    /// Depth-first, each node before its children, by recursion over direct children.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (var child in node.GetChildren(false))
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// A null width means no line was found.
    /// </summary>
    private static string Px(double? width) =>
        width is { } value ? value.ToString("0.00 px", CultureInfo.InvariantCulture) : "no line found";

    /// <summary>
    /// NaN and null both print as not measured.
    /// </summary>
    private static string Ms(double? value) =>
        value is { } s && double.IsFinite(s) ? s.ToString("0.00 ms", CultureInfo.InvariantCulture) : "not measured";
}
