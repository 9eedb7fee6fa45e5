using System;
using System.Globalization;

using AlteTor.App;

using Godot;

namespace AlteTor.Game.Dev;

/// <summary>Waits for the first drawn frame and a settle time after it, writes a startup report with the timings and pipeline compilation counters, and quits.</summary>
public partial class StartupProbe : Node
{
    const double FrameSettleMs = 3000;

    public StartupMark EnterTree { get; init; }

    public string ReportFile { get; init; } = "";

    AppHost? _host;

    // the first frame's mark, stamped by the signal's handler
    StartupMark? _firstFrame;
    bool _waitingForTheFirstFrame;

    /// <summary>Milliseconds since the process and the engine started, with the pipeline compilation counters, at the instant of the call.</summary>
    public static StartupMark Mark()
    {
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();

        // Both times are local, so the difference is the process age in milliseconds.
        TimeSpan uptime = DateTime.Now - process.StartTime;

        return new StartupMark(
            uptime.TotalMilliseconds,
            Time.GetTicksUsec() / 1000.0,
            new AlteTor.App.Performance.PipelineCounts(
                Count(Performance.Monitor.PipelineCompilationsCanvas),
                Count(Performance.Monitor.PipelineCompilationsMesh),
                Count(Performance.Monitor.PipelineCompilationsSurface),
                Count(Performance.Monitor.PipelineCompilationsDraw),
                Count(Performance.Monitor.PipelineCompilationsSpecialization)));
    }

    public override void _Ready()
    {
        // keeps processing while the tree is paused
        ProcessMode = ProcessModeEnum.Always;
        _host = AppHost.Of(this);

        if (DisplayServer.GetName() is "headless")
        {
            GD.PushError("[startup-report] headless runs draw nothing: run with a window");
            _host.Quit(1);
            return;
        }

        // FramePostDraw fires after every frame. The handler unsubscribes itself, so only the
        // first frame is marked.
        RenderingServer.FramePostDraw += OnFirstFrame;
        _waitingForTheFirstFrame = true;
    }

    public override void _ExitTree()
    {
        // Unsubscribes if the node leaves before any frame, so the static event does not call into
        // a freed node.
        StopWaiting();
    }

    public override void _Process(double delta)
    {
        // waits the settle time after the first frame
        if (_firstFrame is not { } first || Time.GetTicksUsec() / 1000.0 - first.EngineMs < FrameSettleMs)
        {
            return;
        }

        // one shot
        _firstFrame = null;

        StartupMark settled = Mark();

        StartupReport report = new()
        {
            Version = "0.5.4",
            Channel = BuildChannel.Development,
            Os = OS.GetName(),
            Driver = RenderingServer.GetCurrentRenderingDriverName(),
            RenderingMethod = RenderingServer.GetCurrentRenderingMethod(),
            Adapter = RenderingServer.GetVideoAdapterName(),
            UserDataDir = OS.GetUserDataDir(),
            EnterTree = EnterTree,
            FirstFrame = first,
            Settled = settled
        };

        // A relative ReportFile resolves against the process's current directory.
        string path = System.IO.Path.GetFullPath(ReportFile);

        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

            // beside it, then a rename: CI never reads a half-written report
            string partial = path + ".partial";
            System.IO.File.WriteAllText(partial, report.ToJson());
            // Replaces any report left by an earlier run.
            System.IO.File.Move(partial, path, overwrite: true);
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            GD.PushError("[startup-report] not written: " + error.Message);
            _host!.Quit(1);
            return;
        }

        GD.Print(string.Create(CultureInfo.InvariantCulture,
            $"[startup-report] first frame {first.ProcessMs:0} ms after the process started, written to {path}"));

        _host!.Quit(0);
    }

    void OnFirstFrame()
    {
        StopWaiting();
        _firstFrame = Mark();
    }

    void StopWaiting()
    {
        // The flag lets both the handler and _ExitTree call this, while unsubscribing once.
        if (_waitingForTheFirstFrame)
        {
            RenderingServer.FramePostDraw -= OnFirstFrame;
            _waitingForTheFirstFrame = false;
        }
    }

    static long Count(Performance.Monitor monitor)
    {
        // The monitor value is a double, and the cast truncates it to a whole count.
        return (long)Performance.GetMonitor(monitor);
    }
}
