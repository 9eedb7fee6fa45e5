using Godot;

namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// One harness: a scene an invocation names (<c>--scene=...Harness/*.tscn</c>) that drives a
/// real subsystem against a real window and leaves a report. A probe frees everything it
/// built (its report then shows which subsystem held what) and quits with 1 on the unexpected.
///
/// C# is the right tool where a probe measures, not just exercises: render-thread scopes,
/// frame times and GpuProfile hand over already-boxed as C# collections (see
/// docs/gotchas.md, where a GdScript loop over 10 000 of them is not merely slow but
/// degenerate).
/// </summary>
/// <remarks>
/// One tick entry point: a sequence of steps with a frame's settle between each one, so a
/// probe reads as its steps rather than as concurrent fields, and ends itself when the
/// sequence runs out.
/// </remarks>
public abstract partial class ProbeScript : Node
{
    readonly Queue<(Action Setup, int Delay, Func<bool>? Until, Action? Look)> _steps = new();
    /// <summary>
    /// -1 means no step is in flight: before Begin, after the sequence concludes and after a
    /// failure, _Process does nothing.
    /// </summary>
    int _wait = -1;
    bool _failed;
    /// <summary>
    /// -1 until the first measured frame, which falls back to the engine's delta.
    /// </summary>
    double _lastFrame = -1;
    Func<bool>? _until;
    Action? _look;

    protected const double ProbeUniverseTime = 24_000_000;

    public abstract string ProbeName { get; }
    public string Folder { get; init; } = "";
    protected ProbeReport Report { get; private set; } = null!;
    protected AppHost Host { get; private set; } = null!;
    /// <summary>The per-frame load a soak runs between waits (see <see cref="Soak"/>).</summary>
    protected Action<double>? EveryFrame { get; set; }

    /// <inheritdoc/>
    public override void _Ready()
    {
        // The driving tick must run even while the world is held: a probe's waits are
        // frames, not game time.
        ProcessMode = ProcessModeEnum.Always;
        Host = AppHost.Of(this);
        // The budget a machine-independent probe needs is CPU time, and the yielding process
        // mode hides most of it; in a titled game the lever is the content's call.
        OS.LowProcessorUsageMode = false;
        Report = new(ProbeName);
        // A real window is the whole point of a probe: headless draws nothing and every
        // reading would be a lie.
        if (DisplayServer.GetName() == "headless")
        {
            GD.PushError($"[probe] {ProbeName}: headless runs draw nothing: run with a window");
            Host.Quit(1);
            return;
        }
        // Deferred so Build runs outside _Ready, at the end of the current frame.
        Callable.From(Begin).CallDeferred();
    }

    /// <inheritdoc/>
    public override void _Process(double delta)
    {
        if (_wait < 0) return;
        // The frame's own wall clock, the signal-flow diagnostics' averaging window (which
        // needs its sub-second slices). Measured here rather than handed in: in a probe the
        // tick's argument is the real frame, in the game the pump's diffused slice.
        var now = Now();
        // The load runs on every frame, waiting frames included, so a soak keeps going while a
        // step counts down.
        EveryFrame?.Invoke(_lastFrame < 0 ? delta : now - _lastFrame);
        _lastFrame = now;
        // With the default of 2, the two frames after the setup only count down, and the third
        // runs the look and the next setup. A delay of 0 checks on the very next frame.
        if (_wait > 0) { _wait--; return; }
        try
        {
            // A condition that does not hold yet is retried next frame; there is no frame limit.
            if (_until is not null && !_until()) return;
            _look?.Invoke();
            Next();
        }
        catch (Exception thrown) when (thrown is not OutOfMemoryException) { Fail(thrown); }
    }

    /// <summary>The probe's construction: everything but the sequencing is the subclass's
    /// own. Steps then run through <see cref="Then"/>.</summary>
    protected abstract void Build();
    /// <summary>The criteria, given everything the steps measured; the write and the quit
    /// are the base's.</summary>
    protected abstract void Conclude();

    /// <summary>
    /// Queue a step: run <paramref name="setup"/>, wait <paramref name="frames"/> frames for
    /// the grid/render server to settle, then run <paramref name="look"/> over whatever
    /// rendered. Steps run in the order queued, and the queue is never mutated during a
    /// step, so an arrangement reads as its steps.
    /// </summary>
    protected void Then(Action setup, Action? look = null, int frames = 2)
        => _steps.Enqueue((setup, Math.Max(0, frames), null, look));

    /// <summary>
    /// Queue a step that completes when a condition holds, checked every frame from the
    /// frame after the setup: for work whose length varies with the machine (a shader
    /// compile settling), so the probe waits out the event rather than guessing a frame
    /// count.
    /// </summary>
    protected void Then(Action setup, Func<bool> until, Action? look = null)
        => _steps.Enqueue((setup, 0, until, look));

    /// <summary>
    /// Whether the project really is built for the separate render thread. Every render-
    /// thread measurement in a probe is void on a build that did not: submissions made from
    /// the main thread execute inline on it, so a timing probe would report as zero the very
    /// problem it exists to catch. The harnesses' own project sets it, so the guard is the
    /// seatbelt for a run that neglects to.
    /// </summary>
    protected static bool RenderThreadSeparate
    {
        get
        {
            const string model = "rendering/driver/threads/thread_model";
            var value = default(Variant);
            value = ProjectSettings.GetSetting(model, value);
            // A missing setting returns the nil default, which does not read as 2, so the guard
            // reports false.
            return value.AsInt32() == 2; // RenderingServer.SeparateThread
        }
    }

    /// <summary>
    /// Queue a soak: run <paramref name="load"/> every frame for the configured number of
    /// seconds before the probe measures; nothing is queued when none are configured.
    /// </summary>
    protected void Soak(Action<double> load)
    {
        // A missing option counts as zero; the count is stamped even then, so every report shows
        // whether it soaked.
        var seconds = Host.Options.ProbeSoakSeconds ?? 0;
        Report.Set("soakSeconds", seconds);
        if (seconds <= 0) return;
        // Captured by both closures: the setup stamps it, and the condition is only checked from
        // the frame after, so it never compares against 0.
        var start = 0d;
        // The look clears the load before the next setup runs, so later steps measure without it.
        Then(() =>
        {
            GD.Print($"[probe] {ProbeName} soaking for {seconds:0} s before it measures");
            start = Now();
            EveryFrame = load;
        }, () => Now() - start >= seconds, () => EveryFrame = null);
    }

    protected string FilePath(string name) => Path.Combine(Folder, name);

    protected static double Now() => Time.GetTicksUsec() / 1_000_000.0;

    /// <summary>
    /// This process's own CPU seconds, for a probe arguing a path is O(1) while the content
    /// around it grows a hundredfold: the clock that stays under the host's load.
    /// </summary>
    protected static TimeSpan ProcessCpu()
    {
        // Process is disposable; using releases the handle after the single read.
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        return self.TotalProcessorTime;
    }

    /// <summary>
    /// A viewport's colour image, in a readable format: the render target's own format
    /// (float16 under the default forward+ render colour mode) breaks the byte-style pixel
    /// reads a probe's classifier walks. Convert is in place on the returned copy
    /// (GetImage hands over a fresh image each call); byte-oriented passes inside the
    /// render-thread body share one copy instead of reconverting per pass.
    /// </summary>
    protected static Image CaptureImage(Viewport view)
    {
        ArgumentNullException.ThrowIfNull(view);
        var image = view.GetTexture().GetImage();
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        return image;
    }

    /// <summary>
    /// The nearest-rank p-th percentile of an unsorted sample (0..1). A sample straddling a
    /// scene change carries one frame of the old world's instruction counts, but a probe's
    /// measuring window settles past that handover: the percentile then reads the steady
    /// loop. A sample this long is the last place a GdScript loop should appear: each read
    /// would copy the whole list through the boundary.
    /// </summary>
    protected static double Percentile(IReadOnlyList<double> values, double p)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0) return 0;
        // Order sorts a copy, leaving the caller's sample as it was.
        var sorted = values.Order().ToList();
        // Ten values at p 0.9 give index floor(9) = 9, the largest. At p 1 the index is 10,
        // clamped to 9. At p 0.5 it is index 5, the sixth smallest.
        return sorted[(int)Math.Min(sorted.Count - 1, Math.Floor(p * sorted.Count))];
    }

    /// <summary>The mean of a sample (a probe's steady-state cost reading): 0 when empty.</summary>
    protected static double Average(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.Count == 0 ? 0 : values.Average();
    }

    void Begin()
    {
        try
        {
            Build();
            Next();
        }
        catch (Exception thrown) when (thrown is not OutOfMemoryException) { Fail(thrown); }
    }

    void Next()
    {
        // Once failed, nothing further runs: no step, no Conclude, no report write.
        if (_failed) return;
        if (_steps.Count == 0)
        {
            // Idle before Conclude so no tick reruns the sequence while the quit is pending.
            _wait = -1;
            Conclude();
            Report.Write(Folder);
            Host.Quit(0);
            return;
        }
        var (setup, delay, until, look) = _steps.Dequeue();
        setup();
        _until = until;
        _look = look;
        _wait = delay;
    }

    void Fail(Exception error)
    {
        _failed = true;
        // Stops the tick so no pending look or condition runs after the error.
        _wait = -1;
        GD.PushError($"[probe] {ProbeName} threw: {error}");
        Host.Quit(1);
    }
}
