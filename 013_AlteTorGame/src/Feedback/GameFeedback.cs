using System.Diagnostics;

using Godot;

using AlteTor.Api.Feedback;
using AlteTor.App;
using AlteTor.App.Feedback;
using AlteTor.Contracts.Realtime;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Realtime;
using AlteTor.Workspace;

namespace AlteTor.Game.Feedback;

/// <summary>
/// The client's side of the feedback pipeline: the frame timings, the error trail and all the facts it
/// gathers, wired into the one <see cref="FeedbackService"/> a player's reports go through.
/// </summary>
public sealed class GameFeedback : IDisposable
{
    private readonly AppHost _host;

    /// <summary>Every frame's length, for the average and worst the facts carry.</summary>
    public FeedbackFrames Frames { get; } = new();

    /// <param name="host">The app's host.</param>
    public GameFeedback(AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;

        var online = host.Online;
        var gateway = new HttpFeedbackGateway(online.Api, online.Caller);

        // The drafts survive a restart - the place a player wrote something and could not send is a
        // report like any other - but not where a test run is keeping state it has to end up empty
        IFeedbackStore store = host.Options.Automated
            ? new MemoryFeedbackStore()
            : new FileFeedbackStore(ProjectSettings.GlobalizePath("user://"), TimeProvider.System);

        // The work delegate puts the service's own work on the thread pool. Service is assigned
        // before any handler below is attached, since OnUpdated, OnReconnected and OnNotice all go
        // through it.
        Service = new FeedbackService(new FeedbackServiceOptions(
            gateway,
            store,
            new GodotShotEncoder(),
            work => Task.Run(work),
            online.Session.Account,
            online.Realtime.Status,
            host.Reactor,
            host.MainThread,
            TimeProvider.System,
            host.Log)
        {
            CrashedRun = new LastCrashLog(host)
        });

        // These three are detached in Dispose before the service is disposed, so no realtime event
        // or notice reaches a disposed service.
        online.Realtime.FeedbackUpdated += OnUpdated;
        online.Realtime.Reconnected += OnReconnected;
        Service.Notice += OnNotice;
    }

    /// <summary>The one feedback core this game's reports go through.</summary>
    public FeedbackService Service { get; }

    /// <summary>How many times the connection has come back this session, for the facts a report carries.</summary>
    public int Reconnections { get; private set; }

    /// <summary>
    /// What the window node takes of this, built fresh for each panel - each one captures its own window
    /// and sends its own dictation - so two open reports over two windows never share a capture or state.
    /// </summary>
    public IFeedbackScene SceneOf(ShellContext shell) => new WindowFeedbackScene(this, shell);

    /// <summary>The facts a report carries about this running client and the window it is being sent from.</summary>
    public FeedbackFacts Facts(ShellContext from)
    {
        ArgumentNullException.ThrowIfNull(from);

        // the main window's stage, or the one the report is sent from when the main window has none
        var stage = _host.Windows.Shell(WindowId.Main)?.Stage ?? from.Stage;

        // An off stage reports its 3D scale and frame rate as null rather than a value nothing is
        // drawing with. Every memory figure goes through Mb, so all of them are in megabytes with
        // one decimal.
        return new FeedbackFacts(
            Game: GameFacts(),
            System: SystemFacts(),
            Hardware: HardwareFacts(),
            Screens: ScreenFacts(),
            Settings: SettingsFacts.Of(
                _host.Settings, _host.ContentScale, _host.ThemeOptions.ReducedMotion, stage.Off ? null : stage.Scale3D),
            Performance: PerformanceFacts.Of(
                Frames.Summary(),
                Frames.ViewportTimes(_host.Windows),
                Mb(Performance.GetMonitor(Performance.Monitor.MemoryStatic)),
                Mb(GC.GetTotalMemory(false)),
                Mb(ProcessMemory()),
                stage.Off ? null : FactCodes.Of(stage.Rate)),
            Network: new NetworkFacts(
                FactCodes.Of(_host.Online.Realtime.Status.Value),
                _host.Online.Session.IsSignedIn.Value,
                _host.Online.Api.Latency.MedianMilliseconds,
                Reconnections));
    }

    /// <summary>Where all of this client was, at the moment a report was sent.</summary>
    public FeedbackPlace Place()
    {
        var windows = new List<WindowPlace>();
        var stages = new List<StagePlace>();
        SelectionPlace? selection = null;

        foreach (var window in _host.Workspace.Windows)
        {
            var id = window.Id.ToString();
            windows.Add(WindowPlace.Of(id, window.Layout, window.Stage));

            // only a window actually presenting a shell has a stage
            var shell = _host.Windows.Shell(window.Id);
            // A missing shell, a shell with no stage, and a stage that is off are all skipped
            // here. The window still appears in windows but gets no stage, camera or selection
            // entry.
            if (shell?.Stage is not { Off: false } stage)
            {
                continue;
            }

            var rig = stage.Rig;
            stages.Add(new StagePlace(
                id,
                FactCodes.Of(stage.Level),
                stage.CodeOf(stage.Focus),
                new CameraPlace(rig.Yaw, rig.Pitch, rig.Distance,
                    [rig.PanOffset.X, rig.PanOffset.Y, rig.PanOffset.Z])));

            // the first window with something selected is the one whose selection is reported
            selection ??= stage.Selection is { } selected
                ? new SelectionPlace(id, KindOf(selected), stage.CodeOf(selected))
                : null;
        }

        // The universe time is null until the clock is known, and the server time is null until it
        // is synchronised. The local UTC time is always present, so the three can be compared.
        var clock = _host.UniverseClock;
        return new FeedbackPlace(
            windows,
            stages,
            selection,
            ClocksPlace.Of(
                clock.IsKnown ? clock.NowUt : null,
                clock.IsPaused,
                _host.ServerClock.IsSynchronized ? _host.ServerClock.Now : null,
                System.TimeProvider.System.GetUtcNow()),
            Service.Trail.Recent());
    }

    /// <summary>Stop listening to the connection and the service, and let the service go.</summary>
    public void Dispose()
    {
        // Unsubscribing comes first, so an event raised while the service is disposing has no
        // handler left.
        Service.Notice -= OnNotice;
        _host.Online.Realtime.FeedbackUpdated -= OnUpdated;
        _host.Online.Realtime.Reconnected -= OnReconnected;
        Service.Dispose();
    }

    private void OnUpdated(FeedbackUpdatedPayload updated)
    {
        // The notification goes out only when the service accepts the update. No notification
        // sources means no notification, though the service has still taken the update.
        if (Service.Updated(updated.Id, updated.Status, updated.UpdatedAt))
        {
            _host.NotificationSources?.FeedbackUpdated(updated);
        }
    }

    /// <summary>Raised by the service; this is where the front window turns one into a toast.</summary>
    private void OnNotice(FeedbackNotice notice)
    {
        // With no front window, or toasts not in the tree, the notice is dropped, not queued for
        // later.
        var toasts = _host.Windows.Front()?.Toasts;
        if (toasts is null || !toasts.IsInsideTree())
        {
            return;
        }

        // stated at the moment it is raised, like a connection lost: a locale switch afterwards should
        // not reword a notice that already happened
        var localizer = _host.Localizer;
        var action = FeedbackTexts.NoticeAction(notice);
        var target = FeedbackAddresses.OfNotice(notice);

        // The detail text appears only when there is both an action and a place to open. Clicking
        // does nothing when there is no target.
        toasts.Show(
            text: localizer.Text(FeedbackTexts.Notice(notice)),
            kind: notice.Kind switch
            {
                FeedbackNoticeKind.Sent => AlertKind.Success,
                FeedbackNoticeKind.RateLimited => AlertKind.Warning,
                FeedbackNoticeKind.Refused => AlertKind.Error,
                _ => AlertKind.Info,
            },
            action: action is null || target is null ? null : localizer.Text(action.Value),
            icon: Theme.Icon.Feedback,
            onAction: target is null ? null : () => _host.Workspace.Open(target, false));
    }

    /// <summary>Counts the connection coming back and lets the service know.</summary>
    private void OnReconnected()
    {
        // The count is raised before the service hears of it, so anything the service gathers on
        // reconnecting already includes this reconnection.
        Reconnections++;
        Service.Reconnected();
    }

    // ---- the facts themselves --------------------------------------------------

    private GameFacts GameFacts() => new(
        "0.5.4",
        FactCodes.Of(BuildChannel.Beta),
        "65ea7286f8a93d18947f0f289da917ea177f2590",
        "2026-10-26T07:29:30Z",
        null,
        _host.Localizer.Locale,
        Time.GetTicksMsec() / 1000.0);

    private static SystemFacts SystemFacts()
    {
        var version = OS.GetVersion();
        var versionAlias = OS.GetVersionAlias();
        // The distribution is only asked for on Linux. An empty name on any platform becomes null.
        var onLinux = OS.GetName() == "Linux";
        var distribution = onLinux ? OS.GetDistributionName() : "";
        var layout = DisplayServer.KeyboardGetCurrentLayout();
        var layouts = DisplayServer.KeyboardGetLayoutCount();
        // A layout index of -1, or one past the count, means no current layout. The name and
        // language are then empty instead of being looked up with that index.
        var layoutKnown = layout >= 0 && layout < layouts;

        // The alias is sent only when it adds something: a non-empty alias equal to the version
        // becomes null.
        return new SystemFacts(
            OS.GetName(),
            version,
            versionAlias.Length > 0 && versionAlias != version ? versionAlias : null,
            distribution.Length > 0 ? distribution : null,
            Engine.GetArchitectureName(),
            OS.GetLocale(),
            layoutKnown ? DisplayServer.KeyboardGetLayoutName(layout) : "",
            layoutKnown ? DisplayServer.KeyboardGetLayoutLanguage(layout) : "");
    }

    private static HardwareFacts HardwareFacts()
    {
        var memory = OS.GetMemoryInfo();

        // one string per field, joined into one
        var driver = OS.GetVideoAdapterDriverInfo();

        // An empty driver array becomes null. The rendering driver and API version are joined and
        // trimmed, so a missing version leaves no trailing space.
        return new HardwareFacts(
            OS.GetProcessorName(),
            OS.GetProcessorCount(),
            Known(memory, "physical"),
            Known(memory, "available"),
            RenderingServer.GetVideoAdapterName(),
            RenderingServer.GetVideoAdapterVendor(),
            FactCodes.Of(RenderingServer.GetVideoAdapterType()),
            driver.Length > 0 ? string.Join(' ', driver).Trim() : null,
            Mb(RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed)),
            RenderingServer.GetCurrentRenderingMethod(),
            (RenderingServer.GetCurrentRenderingDriverName() + " " + RenderingServer.GetVideoAdapterApiVersion()).Trim());
    }

    private ScreenFacts ScreenFacts()
    {
        var monitors = new List<MonitorFacts>();
        var primary = DisplayServer.GetPrimaryScreen();
        // A refresh rate of zero or less is reported as unknown (null), not as 0 Hz.
        for (var screen = 0; screen < DisplayServer.GetScreenCount(); screen++)
        {
            var size = DisplayServer.ScreenGetSize(screen);
            var hz = DisplayServer.ScreenGetRefreshRate(screen);
            monitors.Add(new MonitorFacts(
                size.X,
                size.Y,
                hz > 0f ? hz : null,
                UiScale.OsScale(DisplayServer.GetName(), DisplayServer.ScreenGetScale(screen), DisplayServer.ScreenGetDpi(screen)),
                DisplayServer.ScreenGetDpi(screen),
                screen == primary));
        }

        var windows = new List<WindowFacts>();
        foreach (var window in _host.Workspace.Windows)
        {
            // A workspace window with no node behind it is left out of the window facts entirely.
            if (_host.Windows.WindowOf(window.Id) is not { } node)
            {
                continue;
            }

            windows.Add(new WindowFacts(
                window.Id.ToString(),
                node.CurrentScreen,
                node.Size.X,
                node.Size.Y,
                ModeOf(node.Mode),
                node.HasFocus()));
        }

        return new ScreenFacts(monitors, windows);
    }

    /// <summary>
    /// Exclusive and ordinary fullscreen report as the same "fullscreen".
    /// </summary>
    private static string ModeOf(Window.ModeEnum mode) => mode switch
    {
        Window.ModeEnum.Minimized => "minimized",
        Window.ModeEnum.Maximized => "maximized",
        Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen => "fullscreen",
        _ => "windowed",
    };

    /// <summary>
    /// Galaxy star is checked first, so an object that is both a galaxy star and a star counts as
    /// "galaxyStar".
    /// </summary>
    private static string KindOf(StageObject selected) =>
        selected.IsGalaxyStar ? "galaxyStar" : selected.IsStar ? "star" : "body";

    /// <summary>A memory figure the platform did not report, rather than one it reported as nothing.</summary>
    private static double? Known(Godot.Collections.Dictionary memory, string key) =>
        memory.TryGetValue(key, out var value) && value.AsInt64() >= 0 ? Mb(value.AsInt64()) : null;

    /// <summary>The private bytes of this process - what the operating system has actually committed to it.</summary>
    private static long ProcessMemory()
    {
        // The Process handle is disposed after reading, since one is created on every call.
        using var process = Process.GetCurrentProcess();
        return process.PrivateMemorySize64;
    }

    /// <summary>
    /// Divides by 1,048,576 and rounds to one decimal, e.g. 3,670,016 bytes gives 3.5.
    /// </summary>
    private static double Mb(double bytes) => Math.Round(bytes / (1024 * 1024), 1);
}
