using AlteTor.App.Kit;
using AlteTor.Game.Art;
using AlteTor.Game.Dev;
using AlteTor.Game.Dev.Probes;
using AlteTor.Game.Shell;
using AlteTor.Game.Shell.Admin;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.Game;

/// <summary>
/// The run scene's root. The normal run lays the shell, its administrator
/// band, the announcement banner and the pop-out windows over the stage; the
/// development modes (art viewer, impostor bake, gallery, standalone probes)
/// replace that with their own view.
/// </summary>
public partial class Main : Godot.Control
{
    /// <summary>The running shell (null in the development modes):
    /// pop-outs, recentring and layouts.</summary>
    public StageShell? Shell { get; private set; }

    /// <summary>The development administrator's band, built over the shell.</summary>
    public AdminBand? Band { get; private set; }

    /// <summary>The admin announcement banner.</summary>
    public AnnouncementBanner? Banner { get; private set; }

    /// <summary>Pop-out windows and screen identification (System design §10/§11 item 3).</summary>
    public PopOutWindows? PopOuts { get; private set; }

    /// <summary>
    /// Starts true because the application is taken as focused until the engine says otherwise.
    /// </summary>
    bool _focused = true;

    /// <summary>Focus changes drop the throttled frame rate to the unfocused
    /// allowance; focusing restores it.</summary>
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut)
        {
            _focused = false;
            ApplyFrameCap();
        }
        else if (what == NotificationApplicationFocusIn)
        {
            _focused = true;
            ApplyFrameCap();
        }
    }

    /// <summary>
    /// Runs on every focus change and every settings change, so the cap always reflects both the
    /// current focus and the current FpsCap.
    /// </summary>
    void ApplyFrameCap() =>
        Godot.Engine.MaxFps = AlteTor.Stage.RenderScheduler.EngineMaxFps(_focused, AppHost.Of(this).Settings.FpsCap);

    /// <summary>
    /// Reads the start options (command line) and builds the matching content node.
    /// </summary>
    public override void _Ready()
    {
        // Fills the whole viewport but lets clicks pass through to the stage and the shell
        // underneath.
        SetAnchorsPreset(LayoutPreset.FullRect, keepOffsets: false);
        MouseFilter = MouseFilterEnum.Ignore;

        var host = AppHost.Of(this);
        // The cap is applied once straight away, because the SettingsChanged handler only fires on
        // later changes.
        ApplyFrameCap();
        NodeBindings.Bind(
            this,
            () => host.SettingsChanged += ApplyFrameCap,
            () => host.SettingsChanged -= ApplyFrameCap);

        // The start modes are checked in a fixed order and the first match wins: probe, then art,
        // then impostor bake, then gallery. A standalone probe adds nothing here.
        if (StageProbes.Standalone(host.Options.Probe))
        {
            return;
        }

        if (host.Options.Art is { } artPath)
        {
            AddChild(new ArtViewer(artPath));
            return;
        }

        if (host.Options.BakeImpostors is { } bakePaths)
        {
            AddChild(new ImpostorBaker(bakePaths));
            return;
        }

        if (host.Options.Gallery is { } galleryEntry)
        {
            AddChild(new Gallery(
                galleryEntry,
                host.Options.NoStage ? GalleryBackdrop.Flat : GalleryBackdrop.Live));
            return;
        }

        BuildShell(host);
    }

    void BuildShell(AppHost host)
    {
        // The run starts in the Explore preset at the viewport's size, with no
        // stage view or camera set, and the shortcuts help opened in the centre.
        var layout = host.Layout;
        // The window size is set before the preset, so the Explore layout is resolved against the
        // real viewport.
        layout.SetWindowSize(new LogicalSize(GetViewportRect().Size.X, GetViewportRect().Size.Y));
        layout.ApplyPreset(LayoutPresets.Explore);
        host.Workspace.Main.StageView = null;
        host.Workspace.Main.StageCamera = null;
        var shortcuts = layout.Open(PanelAddress.Create("help.shortcuts"));
        var center = layout.Geometry.Unobstructed;
        // The floated panel is 360×300 with a 16-unit margin. Its top sits at center.Bottom − 316.
        if (center.Width >= 900)
        {
            // Float the shortcuts over the bottom-left of the centre when there is room.
            layout.Float(shortcuts, new LogicalRect(
                center.X + 16,
                center.Bottom - 16 - 300,
                360,
                300));
        }

        // This relies on the inspector holding at least one tab after the Explore preset.
        layout.Activate(layout.Inspector.Tabs[0].Id);

        // The shell is built first because the band and the pop-outs are built over it. Later
        // children draw above earlier ones.
        Shell = new StageShell();
        Shell.Build(host, host.Workspace.Main);
        AddChild(Shell);

        Band = new AdminBand();
        Band.Build(host, Shell);
        AddChild(Band);

        Banner = new AnnouncementBanner();
        Banner.Build(host.Announcements, host.Reactor, host.Localizer);
        AddChild(Banner);

        PopOuts = new PopOutWindows();
        PopOuts.Build(host, Shell);
        AddChild(PopOuts);

        // Launch switches act on the finished shell. Any problem is only logged as a warning and
        // never stops the run.
        foreach (string warning in LaunchSwitches.Apply(Shell, host.Options))
        {
            host.Log.Warning("launch", warning);
        }

        // The recovery toasts and the first run wait until the shell has
        // settled: they are called deferred.
        if (host.SettingsRecovered)
        {
            // Deferred calls run after the current frame's processing, once the shell's children
            // are in the tree.
            Godot.Callable.From(() => Shell.Toasts.Show(host.Localizer.Text(L.Shell.SettingsRecovered)))
                .CallDeferred();
        }

        if (host.LayoutsRecovered)
        {
            Godot.Callable.From(() => Shell.Toasts.Show(host.Localizer.Text(L.Layouts.Recovered)))
                .CallDeferred();
        }

        if (host.ShortcutsReset)
        {
            Godot.Callable.From(() => Shell.Toasts.Show(host.Localizer.Text(L.Shell.ShortcutsReset)))
                .CallDeferred();
        }

        if (host.FirstRunPending)
        {
            Godot.Callable.From(Shell.FirstRun.Open).CallDeferred();
        }
    }
}
