using Godot;

using AlteTor.App.Feedback;
using AlteTor.App.Performance;
using AlteTor.Game.Shell;
using AlteTor.Stage;

namespace AlteTor.Game.Feedback;

/// <summary>
/// The frames of the last minute, by how long each loop took, and what each window and its stage took the GPU to
/// draw: the performance facts a report carries. Added under the host, so it runs every frame, paused or not.
/// </summary>
public sealed partial class FeedbackFrames : Node
{
    private readonly RecentFrames _frames = new();
    private ulong _lastTicks;
    private int _lastDrawn;
    private TimeSpan _lastPause;
    private long _allocatedAfter;

    /// <inheritdoc />
    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        _lastTicks = Time.GetTicksUsec();
        _lastDrawn = Engine.GetFramesDrawn();
        _lastPause = GC.GetTotalPauseDuration();
        _allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        // Measured from ticks rather than delta, which Engine.TimeScale scales.
        var ticks = Time.GetTicksUsec();
        var intervalMs = (ticks - _lastTicks) / 1000.0;
        _lastTicks = ticks;
        var drawn = Engine.GetFramesDrawn();
        var pause = GC.GetTotalPauseDuration();
        var allocated = GC.GetAllocatedBytesForCurrentThread();
        // Whether a stage drew in this loop is not among the facts, so it is not asked.
        _frames.Add(ticks / 1_000_000.0,
            new LoopSample(intervalMs, drawn != _lastDrawn, false, allocated - _allocatedAfter, (pause - _lastPause).TotalMilliseconds),
            FramePeriodMs());
        _lastDrawn = drawn;
        _lastPause = pause;

        // The windows are measured all along, so a report reads a time already taken. A stage's
        // viewport is switched on by its StageHost itself, and off while the stage is turned off.
        foreach (var shell in AppHost.Of(this).Windows.All)
        {
            if (shell.IsInsideTree())
            {
                RenderingServer.ViewportSetMeasureRenderTime(shell.GetWindow().GetViewportRid(), true);
            }
        }
        _allocatedAfter = GC.GetAllocatedBytesForCurrentThread();
    }

    /// <summary>The loops of the last minute, summed.</summary>
    public LoopSummary Summary() => _frames.Summary(Time.GetTicksUsec() / 1_000_000.0);

    /// <summary>What each window, and the stage it shows, last took the GPU to draw.</summary>
    public IReadOnlyList<ViewportTime> ViewportTimes(GameWindows windows) =>
        [.. Viewports(windows).Select(viewport => new ViewportTime(viewport.Name, RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewport.Rid)))];

    /// <summary>Each window in the tree by its id, and its stage's viewport beside it.</summary>
    private static IEnumerable<(string Name, Rid Rid)> Viewports(GameWindows windows)
    {
        foreach (var shell in windows.All)
        {
            if (!shell.IsInsideTree())
            {
                continue;
            }
            var id = shell.Window.Id.ToString();
            yield return (id, shell.GetWindow().GetViewportRid());
            if (shell.Stage?.Viewport3D is { } stage)
            {
                yield return (id + ".stage", stage.GetViewportRid());
            }
        }
    }

    /// <summary>The refresh period of the main window's screen; 60 Hz where the screen does not say.</summary>
    private double FramePeriodMs() =>
        PresentationDeadline.RefreshPeriodMs(DisplayServer.ScreenGetRefreshRate(GetWindow().CurrentScreen));
}
