using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.App.Selection;
using AlteTor.App.Theming;
using AlteTor.App.Updates;
using AlteTor.Game.Input;
using AlteTor.Game.Shell.Admin;
using AlteTor.Game.Stage;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;
using AlteTor.Core.Reactive;

namespace AlteTor.Game.Shell;

/// <summary>
/// The window's UI over the stage and the application shortcuts: the stage layer, the workspace (panel drag and docking),
/// the status bar, toast layer, the tab switcher, the application menu, and the first-run guide over all of them.
/// </summary>
public partial class StageShell : Control
{
    public StageHost Stage { get; private set; } = null!;

    public ZoneScrims Scrims { get; private set; } = null!;

    /// <summary>Floating system names above bodies, zone areas, waypoints, markers, and gates, clear of panels and toasts.</summary>
    public LabelLayer Labels { get; private set; } = null!;

    /// <summary>Where focus is, as the stage sees it, and how to leave it — the bottom controls block, drawn over the panels below it.</summary>
    public StageHud Hud { get; private set; } = null!;

    /// <summary>The mark above the stage link (the cross under a group's tab strip), named beside it wherever it is looked at.</summary>
    public StageLinkMark StageLink { get; private set; } = null!;

    public StageMenu StageMenu { get; private set; } = null!;

    /// <summary>The ring around whatever the stage has keyboard focus on, and the switch that steers it, except in the main menu.</summary>
    public StageFocusRing FocusRing { get; private set; } = null!;

    /// <summary>What is open beside a stage group while its title is clicked.</summary>
    public PeekDriver Peeks { get; private set; } = null!;

    public WorkspaceView Workspace { get; private set; } = null!;

    /// <summary>The overlay seen above the workspace below it that follows the cursor while moving a panel.</summary>
    public DropPreview Drops { get; private set; } = null!;

    /// <summary>Reused by <see cref="DropMap"/> for the workspace's stacked groups.</summary>
    private readonly List<GroupView> _stacked = [];

    public StatusBar StatusBar { get; private set; } = null!;

    /// <summary>Both windows' banner states: the same card and the same first press, from either of the two update indicators.</summary>
    public UpdateBannerFold UpdateFold { get; private set; } = null!;

    public TabSwitcherView Switcher { get; private set; } = null!;

    /// <summary>
    /// Throws on a pop-out's shell, where no main menu is built.
    /// </summary>
    public MainMenu MainMenu => _mainMenu ?? throw MainOnly();
    private MainMenu? _mainMenu;

    /// <summary>What a pop-out window offers instead of the main menu. Nowhere else.</summary>
    public WindowMenu WindowMenu => _windowMenu ?? throw new InvalidOperationException("Only a pop-out window has a window menu.");
    private WindowMenu? _windowMenu;

    public ToastLayer Toasts { get; private set; } = null!;

    /// <summary>Present on the main window only: entry and onboarding are the main window's to show (see below) — a shell built
    /// for a secondary window is by definition not the main shell, which <see cref="Build"/> takes the window to tell.</summary>
    public Entry.EntryLayer Entry => _entry ?? throw MainOnly();
    private Entry.EntryLayer? _entry;

    public FirstRunCard FirstRun => _firstRun ?? throw MainOnly();
    private FirstRunCard? _firstRun;

    public MaintenanceLayer Maintenance => _maintenance ?? throw MainOnly();
    private MaintenanceLayer? _maintenance;

    /// <summary>The banner over the gap from deletion being asked to deletion: named, dated, one tap to cancel. An account is not
    /// deleted inside it, and the app sends no one out over it (that is Ban appeal); this is the window to change your mind.</summary>
    public DeletionBanner Deletion => _deletion ?? throw MainOnly();
    private DeletionBanner? _deletion;

    /// <summary>The update card, the server's lock and the live sessions: one surface over the shell, like the first-run card, and
    /// the restart path's place to watch its own download, fold while it runs, let it reopen the app when finished without the
    /// developer tools, and say why it could not. That leg does not need the idle gate it can never pass while every window is
    /// open over it.</summary>
    public UpdateLayer Updates => _updates ?? throw MainOnly();
    private UpdateLayer? _updates;

    public PaletteOverlay Palette { get; private set; } = null!;

    /// <summary>The card on clean first runs with everything closed: reopen what the workspace remembers, or start fresh (see below).</summary>
    public AllClosedCard AllClosed => _allClosed ?? throw MainOnly();
    private AllClosedCard? _allClosed;

    /// <summary>The card after a crash: name the previous report, or dismiss it.</summary>
    public CrashRecoveryCard CrashRecovery => _crashRecovery ?? throw MainOnly();
    private CrashRecoveryCard? _crashRecovery;

    /// <summary>This window's own shell state: panel catalog, cameras, and the per window objects under it. <see cref="AppHost.Windows"/>
    /// navigates these; bare actions become panel targeted commands here.</summary>
    public ShellContext Context { get; private set; } = null!;

    public WorkspaceWindow Window => Context.Window;
    public WindowLayout Layout => Context.Layout;

    /// <summary>The part of the window a card is standing over: the entry menu, the first-run card, the update card or the
    /// maintenance banner. Shortcuts, keys and the stage clicking wait for it to finish first, and what the stage holds is
    /// drawn with turned off while it does (see <see cref="Render"/>). The deletion banner does not count.</summary>
    public bool Covered => (_entry?.Visible ?? false) || (_firstRun?.Visible ?? false) || (_updates?.Blocking ?? false) || (_maintenance?.Blocking ?? false);

    /// <summary>Turns off what the stage holds at once (see <see cref="StageHost.TurnOff"/>) and hangs a flat colour cover on this window, so neither one flashes once nothing is to be seen.</summary>
    public void ShowFlatBackground() { Stage.TurnOff(); Render(); }

    /// <summary>Covers nothing locally, deliberately: a hub account takes the whole app (every window thrown to the server's
    /// entry, by <see cref="AppHost.Windows"/>), so by the time the admin cover is looked at no window here is showing a stage or a
    /// workspace to hide. Input is blocked host-wide (<see cref="AppHost"/>) while it is up.</summary>
    public AdminLockOverlay AdminLock { get; private set; } = null!;

    private static InvalidOperationException MainOnly() => new("Only the main window's shell has this layer.");

    /// <param name="host">The host: world state and the workspace service, looked up for this window. The stage's resource values
    /// are the host's own, so a window carries no second parsed copy of them.</param>
    /// <param name="window">The window's own shell state: its cameras and pages, the managed set's answer on what it looks
    /// like, and (for a pop-out) which store state its stage is.</param>
    public void Build(AppHost host, WorkspaceWindow window)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(window);

        _host = host;
        bool main = window.IsMain;
        Name = "StageShell";
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The shell itself ignores the pointer so that events reach its children; it is a
        // full-rect container only.
        MouseFilter = MouseFilterEnum.Ignore;

        Stage = new StageHost();
        Stage.Build(host, host.StageResources);

        // Pop-out stage state: a secondary window brings its own universe and reference frame, with settings
        // that follow the window's workspace local state, while the grid, navigation and every other shared framework stay the
        // host's (main stage preservation). The main window keeps the shared settings (self defined by null).
        if (!main)
        {
            Stage.PopOut = window.Stage;
        }

        // Added first, so it is drawn beneath every sibling added after it. Godot draws later
        // children over earlier ones and offers them input first, so the order of AddChild calls
        // below is the stacking order.
        AddChild(Stage);

        // Before the children below are read: they hold this. Every shell object — catalog, cameras, pages, stage group — is
        // minted once, in one place; the children below are handed it rather than building their own (the shell context).
        Context = new ShellContext(host, window, Stage);
        var layout = window.Layout;

        Scrims = new ZoneScrims();
        AddChild(Scrims);

        Labels = new LabelLayer();
        Labels.Build(Stage, host);
        AddChild(Labels);

        FocusRing = new StageFocusRing();
        FocusRing.Build(Context);
        AddChild(FocusRing);

        // The names of what is focused, above the stage's own labels so a drop target or a lock never hides where focus is.
        Hud = new StageHud();
        Hud.Build(Context);
        AddChild(Hud);

        StageLink = new StageLinkMark();
        StageLink.Build(Context, Hud);
        AddChild(StageLink);

        // Every readout is meant to be read, including on the layers below — stage readouts route to where the snapshot is described (narration and where things are) — so every layer that can show a plate reports it, and Godot's mouse passing, or the whole-plate catch, is what defends the label behind it wherever this sits (see LabelLayer).
        Labels.Plates = [Hud.BreadcrumbPlate, Hud.ControlsPlate, Hud.HintPlate, FocusRing.KeysPlate, StageLink.Plate];

        // Before the workspace so its buttons are below it: the empty backdrop for a window with nothing in it, and the remembered
        // answer on what a clean start shows, which cards cannot carry themselves — a window with panels says nothing (see WorkspaceWindow.EmptyStateDismissed).
        if (main)
        {
            _allClosed = new AllClosedCard();
            _allClosed.Build(Context);
            AddChild(_allClosed);
        }

        Workspace = new WorkspaceView();
        Workspace.Build(Context);
        AddChild(Workspace);
        Context.Views = Workspace;

        Drops = new DropPreview();
        Drops.Build(Context);
        AddChild(Drops);

        // Before the status bar: its lever reaches into this to open above itself.
        Context.TabDrags = new TabDragging(Context);

        // The tab menu is the shell's, not each window's: a tab lives in one window at a time and the pick applies to it there.
        var menu = new TabMenu();
        menu.Build(Context);
        AddChild(menu);
        Context.Menu = menu;

        // Above the workspace (the rows over stage content read) and the menus below with the others.
        StageMenu = new StageMenu();
        StageMenu.Build(Context);
        AddChild(StageMenu);
        Context.StageMenu = StageMenu;

        // One fold for both indicators (see UpdateBannerFold): resolved to the main window's through the
        // managed set rather than terminal per shell wiring.
        UpdateFold = main ? new UpdateBannerFold() : host.Windows.Shell(WindowId.Main)?.UpdateFold ?? new UpdateBannerFold();

        StatusBar = new StatusBar();
        if (main)
        {
            _mainMenu = new MainMenu();
            _mainMenu.Build(Context);
            AddChild(_mainMenu);
            StatusBar.Build(Context, _mainMenu.Open, UpdateFold);
        }
        else
        {
            _windowMenu = new WindowMenu();
            _windowMenu.Build(Context);
            AddChild(_windowMenu);
            StatusBar.Build(Context, _windowMenu.Open, UpdateFold);
        }

        // Main window only (see GameSession).
        if (main)
        {
            _maintenance = new MaintenanceLayer();
            _maintenance.Build(Context, host.UniverseClock, host.ServerClock, host.Reactor, host.Online.Session.IsSignedIn,
                host.Admin.Active, host.ClockSync.ReadAsync);

            // One place for every window's stage state on a block coming or going: a window that moves does not answer
            // again, so a finished maintenance found every window deaf until that window was worked on.
            _maintenance.BlockingChanged += () => Render();
            AddChild(_maintenance);

            _deletion = new DeletionBanner();
            // The banner is read each time the lambda runs, not once at build.
            _deletion.Build(Context, host.AccountDeletion, host.Reactor, () => _maintenance.Banner);
            AddChild(_deletion);
        }

        // Built before the menus, but added here, above the maintenance layer and the deletion
        // banner in drawing order.
        AddChild(StatusBar);

        // Before the workspace wires its own teardown: a tab given back (routing to focus the stage) needs the focus already above the view before it is detached.
        Context.Regions = new RegionFocus(Context, Stage, Workspace, StatusBar);

        // Keys chords appear after each stage grab (after drag and keying), before the tint clears.
        Context.Regions.StageReached += FocusRing.ShowKeys;

        // Behind the stage's menus among the other siblings above the workspace.
        Peeks = new PeekDriver();
        Peeks.Build(Context, this);
        AddChild(Peeks);

        if (main)
        {
            // After everything the card covers is standing ready: an archive it wants to show above is above this list, not below it.
            var crashRecovery = _crashRecovery = new CrashRecoveryCard();
            crashRecovery.Build(Context);
            AddChild(crashRecovery);

            void OfferCrash() => crashRecovery.Offer(host.LastCrash?.Reported ?? false);

            // A crash already known at build time is offered at once; one found later arrives
            // through CrashFound.
            if (host.LastCrash is not null) OfferCrash();

            // Connected for the shell's whole life and read at the moment, not cached: a dismissal leaves one place and the
            // card this layer stands over heard it (see CrashRecoveryCard.Offer).
            NodeBindings.Bind(this, () => host.CrashFound += OfferCrash, () => host.CrashFound -= OfferCrash);

            // The four options only: two of them reach above this layer at the moment of the pick — the server list opens as a window over everything, and
            // the profiles catalog opens its overlay above the card — and what was already open stays put (the card stands over it).
            _entry = new Entry.EntryLayer();
            _entry.Build(Context, host.Entry, host.Reactor, host.Online.ApiOrigin);
            _entry.Changed += OnEntryChanged;
            _entry.VisibilityChanged += OnEntryChanged;
            AddChild(_entry);
        }

        Switcher = new TabSwitcherView();
        Switcher.Build(Context);
        AddChild(Switcher);
        Context.SwitcherView = Switcher;

        Toasts = new ToastLayer();
        // The plates are read each time the lambda runs, so toasts use the plates' current state
        // rather than a copy made at build.
        Toasts.Build(Context, () => new Control[] { Hud.ControlsPlate, Hud.HintPlate });
        AddChild(Toasts);
        Context.Toasts = Toasts;

        if (main)
        {
            _firstRun = new FirstRunCard();
            _firstRun.Build(Context);
            _firstRun.Completed += host.CompleteFirstRun;

            // After the session settled, not with it: finishing the guide hands the keyboard to the entry menu, and a restored
            // session signed in silently a frame after the application started (before the card was up) — handing the focus at
            // entry build time lost the race to it, which is what the entry and the update actions were left without keyboard access.
            _firstRun.Completed += _entry!.TakeFocus;
            AddChild(_firstRun);

            // Above the first-run card (a launch's update moment comes after it): the same place as the maintenance banner,
            // the session's linkage, and one layer above the stage's palette.
            _updates = new UpdateLayer();
            _updates.Build(Context, host.Online.Updates, host.Reactor, UpdateFold);
            AddChild(_updates);

            // Minimizing inside the card hands the stage to the indicator instead of letting the pointer drop upward
            // into the stage (see UpdateLayer.BannerCollapsed): focus never leaves the window.
            _updates.BannerCollapsed += () => Callable.From(() => StatusBar.UpdateIndicator.GrabFocus()).CallDeferred();
            StatusBar.UpdateIndicator.Pressed += _updates.FocusBanner;

            // Deferred a frame, and after the founding browse for the same reason as everything else that needs an answer from the process (see GameSession).
            Callable.From(() => ShowLaunchNews(host)).CallDeferred();
        }
        else
        {
            // A pop-out window: the indicator brings the main window forward with its own card up, the same contract the not yet
            // open lever has. Deferred to this shell's own card (see UpdateLayer.FocusIfBlocking): the main window's focus must
            // settle before the question is asked there, not when the click leaves this window.
            var mainShell = host.Windows.Shell(WindowId.Main);
            // When no main shell is found, the indicator is left without a press handler in this
            // window.
            if (mainShell is not null) StatusBar.UpdateIndicator.Pressed += () =>
            {
                host.Workspace.FocusWindow(WindowId.Main);
                mainShell.Updates.FocusBanner();
            };
        }

        // On top of everything each window carries — its stage, panels, status bar and cards — and present on pop-outs too:
        // a panel's own QuickActions and the shortcuts reach it from whichever window owns it, and a stage consumes its own
        // input either way, so the palette and its backdrop have to stand over the window rather than share one with any
        // other. Visibility is the host's, per shell (AppHost.Shortcuts), and a secondary window reports its own state —
        // input suppression, recent memory, restored at window level (see it in AppHost): the palette covers one window and hides the others' shortcuts.
        Palette = new PaletteOverlay();
        // The palette can only be used while no card covers the window and the admin lock is not
        // shown.
        Palette.Build(Context, () => !Covered && !AdminLock.Shown);

        // Present on every shell: recent memory and observed history are per window (see ShellContext), and a panel's own
        // title-in-tab-menu action reaches whichever window holds it — Add Window equivalent.
        AddChild(Palette);
        Context.Palette = Palette;

        // Every window: a secondary's host-wide is down too, and both stop delivering while the cover is up (AppHost's
        // shortcut dispatch) — no window is reachable as if for a part of the window (see AppHost.ReportLogin). Last, above everything.
        AdminLock = new AdminLockOverlay();
        AdminLock.Build(Context);
        AddChild(AdminLock);

        // The title follows the admin state while the shell is in the tree (see FollowAdmin). Connected at the moment, not cached:
        // a window can be closed and come back, and a lambda built once would be a handler on the old one.
        NodeBindings.Bind(this,
            () => _followAdmin = host.Reactor.Effect(FollowAdmin),
            () => { _followAdmin?.Dispose(); _followAdmin = null; });

        // The stage and every window's stage group share one story: where each was last under the cursor (a peek above
        // a stage group does not steal the next plain click), and where either was last standing in its window (control
        // goes back to it — see ShellContext.LastStage). Shared with the stage group's own views' handlers by reading
        // these fields at the event rather than holding this frame.
        Stage.Picked += target => { if (target is { } stageTarget) Context.StageClicked(stageTarget); };
        Stage.Toggled += _ => Context.ShareStageSelection();
        Stage.MenuRequested += StageMenu.Open;

        // The selection events share one line each: a transition-only handler pair pays across window count × events
        // forever, not once (see SelectionService.Toggled).
        NodeBindings.Bind(this,
            () => host.Selection.Delivered += OnSelectionDelivered,
            () => host.Selection.Delivered -= OnSelectionDelivered);

        // A drag is a window's own gesture only when this window's own drag started it: the stage holds its framing while
        // another drag is active.
        Stage.ShortcutPressed += Context.Run;
        // Framing is held only while a drag is active that this stage does not own; the stage's
        // own drag keeps framing.
        Stage.FramingHeld = () => Context.Drags.Active && !Context.Drags.Owns(Stage);
        Stage.GuiInput += OnStageInput;

        // The stage's readouts are snapshot: the descriptions (and both situation speakers) re-run after the render that captures visuals.
        Stage.Rendered += Hud.FollowStage;

        layout.Changed += OnLayoutChanged;
        // The layout belongs to the window and can outlive this shell, so the handler is removed
        // when the shell leaves the tree.
        TreeExiting += () => layout.Changed -= OnLayoutChanged;
        Resized += OnResized;

        _spacing = (host.ThemeOptions.Density, host.ThemeOptions.Adjustment);
        NodeBindings.Bind(this, () => host.ThemeChanged += OnThemeChanged,
            () => host.ThemeChanged -= OnThemeChanged);

        NodeBindings.Bind(this, () => host.Localizer.LocaleChanged += UpdateTitle,
            () => host.Localizer.LocaleChanged -= UpdateTitle);

        NodeBindings.Bind(this, () => host.Windows.Add(this), () =>
        {
            // Stage states are kept before the shell leaves the managed set, while Window and
            // Stage are still reachable from it.
            KeepStageStates();
            host.Windows.Remove(this);
        });
    }

    /// <summary>This window's drop targets in logical points relative to the shell: the tab groups with their strips and tabs,
    /// the visible zone handles, and the dock previews per side.</summary>
    public DropWindow DropMap()
    {
        var window = GetWindow();
        var geometry = Layout.Geometry;
        var groups = new List<DropGroup>();
        // Set before any Logical call below, since Logical subtracts this origin; each DropMap
        // call takes the shell's position at that moment.
        _origin = GetGlobalRect().Position;

        if (Workspace.IsVisibleInTree())
        {
            // The list is shared between calls, so it is cleared first; otherwise the previous
            // call's groups would be counted again.
            _stacked.Clear();
            Workspace.Stacked(_stacked);
            foreach (var group in _stacked)
            {
                var strip = group.Strip;
                var viewport = strip.Viewport;
                // Sized to the tab count up front, since every tab gets one rectangle.
                var tabs = new List<LogicalRect>(strip.Tabs.Count);
                foreach (var tab in strip.Tabs) tabs.Add(Logical(tab.GetGlobalRect()));

                groups.Add(new DropGroup(group.GroupId, Logical(group.GetGlobalRect()),
                    Logical(new Rect2(strip.GlobalPosition + viewport.Position, viewport.Size)), tabs,
                    Layout.FloatingOf(group.GroupId) is not null));
            }
        }

        var handles = new Dictionary<ZoneSide, LogicalRect>();
        foreach (var (side, handle) in Workspace.Handles)
        {
            // Hidden handles are left out, so a side missing from the dictionary means that side
            // has no handle to drop on.
            if (handle.IsVisibleInTree()) handles[side] = Logical(handle.GetGlobalRect());
        }

        // Built lazily and kept until OnLayoutChanged sets it back to null, so repeated DropMap
        // calls on an unchanged layout reuse the same previews.
        if (_docks is null)
        {
            _docks = new Dictionary<ZoneSide, LogicalRect>();
            foreach (var side in Sides) _docks[side] = LayoutGeometry.DockPreview(Layout, side);
        }

        var scale = window.ContentScaleFactor;
        // The origin is in logical points and the window's position and size are in screen pixels,
        // so it is scaled and rounded first. At an origin of (0, 30) and a scale of 1.5, top is
        // 45; a window at (100, 200) sized 1280×720 then gives a screen rect of (100, 245, 1280,
        // 675).
        int top = (int)Math.Round(_origin.Y * scale);
        int left = (int)Math.Round(_origin.X * scale);
        // The logical drop area starts at the shell's corner and stops at the status bar's top
        // edge, so nothing below the status bar's Y is offered as a target.
        return new DropWindow(Window.Id,
            new ScreenRect(window.Position.X + left, window.Position.Y + top, window.Size.X - left, window.Size.Y - top),
            window.ContentScaleFactor, new LogicalRect(0, 0, Layout.WindowSize.Width, geometry.StatusBar.Y),
            groups, handles, _docks);
    }

    /// <summary>
    /// This only shifts the rectangle and does not scale it, so the result stays in the same units
    /// as GetGlobalRect. With an origin of (0, 30), a tab at (300, 80) becomes (300, 50).
    /// </summary>
    private LogicalRect Logical(Rect2 rect) =>
        new(rect.Position.X - _origin.X, rect.Position.Y - _origin.Y, rect.Size.X, rect.Size.Y);

    /// <summary>Applies a pop-out's own stage settings to its stage and redraws, so a window that arrives with an empty frame
    /// does not wait for its first input. The main window's is a no-op — it keeps the shared settings.</summary>
    public void ApplyWindowSettings()
    {
        // The main window keeps the shared settings, so there is nothing to apply or redraw.
        if (Window.IsMain) return;

        Stage.PopOut = Window.Stage;
        Render();
    }

    /// <summary>What a pop-out's own frames settled at, before it was closed and thrown away (see <see cref="ShellContext.RemoveWindow"/>,
    /// which reopens a panel on the last window): held on the window so a window opened over the same content restores them.</summary>
    public void KeepStageStates()
    {
        Window.StageView = StageStates.View(Stage);
        Window.StageCamera = StageStates.Camera(Stage);
    }

    /// <summary>Whether the stage's view or camera changed since it was last asked.</summary>
    public bool StageStatesMoved()
    {
        var seen = (StageStates.View(Stage), StageStates.Camera(Stage));
        // Compares the view and camera together as one tuple. The first call always returns true,
        // because _seenStage starts out null.
        if (seen == _seenStage) return false;

        _seenStage = seen;
        return true;
    }

    private (StageState, StageState)? _seenStage;

    /// <summary>Restores what the window last settled at (see <see cref="KeepStageStates"/> and <see cref="ApplyWindowSettings"/>).
    /// An answer that no longer applies is forgotten, so the stage keeps what it has.</summary>
    public void ApplyStageStates()
    {
        // A restore that fails clears the stored state, so the next KeepStageStates or restore
        // starts from what the stage has now.
        if (!StageStates.RestoreView(Stage, Window.StageView)) Window.StageView = null;
        if (!StageStates.RestoreCamera(Stage, Window.StageCamera)) Window.StageCamera = null;
    }

    public override void _Ready()
    {
        OnResized();
        Render();
        UpdateTitle();

        // After the first frame: the stage sizes itself to the view it draws in, and that is laid out a frame late — a seam danced
        // across the window on the first second otherwise. And after the answers a pop-out brings with it, so a recording is opened
        // once with its own positions rather than twice over the frame's starting ones.
        if (Window.StageView is not null || Window.StageCamera is not null) Callable.From(ApplyStageStates).CallDeferred();
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey or InputEventMouseButton or InputEventMouseMotion
            or InputEventJoypadButton or InputEventJoypadMotion or InputEventScreenTouch)
            _host.Admin.Input();

        // Admin activity is reported for every pointer, key, joypad and touch event before this
        // check, so it is counted even when no drag was cancelled.
        if (!Context.Drags.Cancelled) return;

        // Hold the button still until it lets go, so releasing after the cancel anywhere in the window ends the drag —
        // running right through it as though nothing had happened, or the application starting over on its own.
        switch (@event)
        {
            case InputEventMouseMotion motion:
                // After a cancel, motion with no button held ends the drag; motion with a button
                // still held is consumed so nothing below reacts to it.
                if (motion.ButtonMask == 0) Context.Drags.Released();
                else GetViewport().SetInputAsHandled();
                break;
            // Only a release that leaves no button down ends a cancelled drag.
            case InputEventMouseButton { Pressed: false } button when button.ButtonMask == 0:
                Context.Drags.Released();
                break;
        }
    }

    /// <summary>Keys bindings for entry and onboarding on top of everything, and only when the window is free: a card
    /// up grabs the letter for itself to type, and a shortcut behind it either stole that letter from a field or ran
    /// while the card up stands over (StatusScene.EscapeCloseTest).</summary>
    public override void _ShortcutInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } key) return;
        // While the first-run card, a blocking update card or the admin lock is up, the key is
        // left unhandled here and passes on to whatever takes it next.
        if (_firstRun?.Visible == true || (_updates?.Blocking ?? false) || AdminLock.Shown) return;

        // The palette owns the keyboard while open, and the open parts below it share the same bindings (F1, the settings page's
        // open) — which would act behind it. Input stops here, ahead of those parts.
        if (Palette.IsOpen)
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        var action = Context.Shortcuts.Match(ShortcutScope.Window, ShellInput.ChordOf(key));

        // While the entry layer is up, only the settings and feedback shortcuts act. Any other key
        // returns unhandled, so the entry layer's own fields still receive it.
        if (_entry?.Visible == true)
        {
            if (action is ShellAction.OpenSettings) _entry.OpenSettings();
            else if (action is ShellAction.SendFeedback) _entry.OpenFeedback();
            else return;

            GetViewport().SetInputAsHandled();
            return;
        }

        // Input is marked handled only when a shortcut matched, so unbound keys keep travelling to
        // other nodes.
        if (action is { } bound) { Context.Run(bound); GetViewport().SetInputAsHandled(); }
    }

    /// <summary>Once per launch when the installed version changed — the Windows installer's handoff — and once when the
    /// update went to the developer driver's own window instead. The application never runs a developer tool itself — see
    /// GameSession.LaunchDriver.</summary>
    private void ShowLaunchNews(AppHost host)
    {
        var news = host.LaunchNews;
        if (news.UpdatedTo is { } version)
        {
            var notes = Context.Text(L.Update.UpdatedTo(version));
            // Extra notes are appended on a new line only when they are non-empty.
            Toasts.Show(news.Notes is { Length: > 0 } extra ? notes + "\n" + extra : notes);
        }

        if (news.FailedDriver is { } name)
            Toasts.Show(Context.Text(L.Update.DriverFallback(name)));
    }

    public override void _Process(double delta) => Context.TabDrags?.Tick(delta);

    /// <summary>Runs while the window is up: the admin line is read, so the title says so (see <see cref="UpdateTitle"/>).</summary>
    private void FollowAdmin()
    {
        // Reading both values makes the effect track them, so a change in either one reruns this
        // method. The title update is deferred out of the effect run.
        _ = _host.Admin.Active.Value;
        _ = _host.Admin.Locked.Value;
        Callable.From(UpdateTitle).CallDeferred();
    }

    private void OnResized()
    {
        var size = Size;
        // A zero or negative width or height is never passed to the layout, and the layout then
        // keeps its last size.
        if (size.X > 0 && size.Y > 0) Layout.SetWindowSize(new LogicalSize(size.X, size.Y));
    }

    /// <summary>The operating system's window title: the focused panel (stage only when there is nothing else), the application name, on the
    /// global layer — one line for the window manager per window.</summary>
    private void UpdateTitle()
    {
        // Before the restore: the engine raises the localizer's event on restore, which reaches this handler with no node behind a store field.
        if (!IsInsideTree()) return;

        string? panel = null;
        if (_entry?.Visible != true)
        {
            // Falls back to the first group when none is focused. With no group or no active tab,
            // the main window's title gets no panel part, while a pop-out gets the stage-only
            // text.
            var group = Layout.FocusedGroupId is { } focused ? Layout.Group(focused) : null;
            group ??= Layout.Groups.FirstOrDefault();
            if (group?.ActiveId is { } active && Layout.Tab(active) is { } tab)
                panel = Context.Text(PanelCatalog.Title(tab.Address));
            else if (!Window.IsMain)
                panel = Context.Text(L.Window.StageOnly);
        }

        var admin = _host.Admin.Active.Value ? Context.Text(L.Admin.WindowTitle) : null;
        var title = AppIdentity.WindowTitle(AppIdentity.Channel, panel, admin);
        var window = GetWindow();
        // The title is assigned only when it differs, so repeated calls with the same title do not
        // set it again.
        if (window.Title != title) window.Title = title;
    }

    /// <summary>The host, recorded by <see cref="Build"/> before any of the children are built.</summary>
    private AppHost _host = null!;

    private Effect? _followAdmin;

    /// <summary>The shell's global position at the last <see cref="DropMap"/>, which the logical rectangles are relative to.</summary>
    private Vector2 _origin;

    /// <summary>The dock previews per side, dropped whenever the layout changes.</summary>
    private Dictionary<ZoneSide, LogicalRect>? _docks;

    private static readonly ZoneSide[] Sides = [ZoneSide.Left, ZoneSide.Right, ZoneSide.Top, ZoneSide.Bottom];

    /// <summary>Where the player's button last went down over the stage, and whether it is still down: the stage's own input
    /// carries a start and the movement that crosses <see cref="DragThreshold"/> from it as one of its events, not as two apart.</summary>
    private Vector2 _stagePressAt;
    private bool _stagePressed;

    /// <summary>A click's wobble in place versus a drag, in logical points — below this the presses are one click.</summary>
    private const float DragThreshold = 5f;

    private void OnStageInput(InputEvent @event)
    {
        switch (@event)
        {
            // Left, right and middle presses all record a start point, so any of the three can
            // begin a stage drag.
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle } button:
                _stagePressAt = button.Position;
                _stagePressed = true;
                break;

            // A drag in progress is written against the controls button itself, not against the stage: the grid and the readouts
            // step aside while one is held (see it in StageGrid), so a press stuck with the stage left the carried copy stranded
            // at the release point — and with it, if the drop landed over another group (the enqueue), a hold that would not
            // decide. And the stage's own input goes dark once the pointer crosses over the panels' span: Godot hands a press to
            // another control under it and rebases whatever it hands afterwards below that control, so a drag reaching the
            // panels arrived here as nothing but movements — frozen, and fuzzy over the panels (see it in StageGrid).
            case InputEventMouseMotion motion:
                // Motion with no button held while a press is still recorded means the release was
                // never seen here, so the drag is ended from the motion instead.
                if (motion.ButtonMask == 0 && _stagePressed)
                {
                    _stagePressed = false;
                    Context.Drags.End(Stage);
                }
                else if (_stagePressed && !Context.Drags.Active && !Context.Drags.Cancelled
                         && motion.Position.DistanceTo(_stagePressAt) >= DragThreshold)
                    Context.Drags.Begin(Stage);
                break;

            // The drag ends only once every button is up; letting go of one of two held buttons
            // leaves it running.
            case InputEventMouseButton { Pressed: false } button when button.ButtonMask == 0:
                _stagePressed = false;
                Context.Drags.End(Stage);
                break;
        }
    }

    /// <summary>Stage target synchronisation, without interrupting the other sources: a selection projection that started elsewhere becomes the stage group's target
    /// wherever it came from, without knowing which window's source spoke. A delivery from this window's own stage is skipped.</summary>
    private void OnSelectionDelivered(SelectionDelivery delivery)
    {
        // Acts only on deliveries for the group this window's stage is linked to, and not on
        // deliveries that came from this window's own stage.
        if (delivery.Group == Window.StageLink && delivery.Source != Stage)
            Context.HighlightOnStage(delivery.Selection);
    }

    private void OnLayoutChanged(LayoutChange change)
    {
        // Previews are dropped before rendering, so the next DropMap rebuilds them against the
        // changed layout.
        _docks = null;
        Render(change);
    }

    /// <summary>
    /// Lays the window out from its layout: the workspace reconciled (only re-placed when just the
    /// geometry moved), the status bar on its strip, and every layer over the stage handed the area
    /// the panels leave it. Those layers hide while a card covers the window, a group is maximized
    /// over the stage or the stage is off; a turned-off stage leaves the flat cover showing.
    /// </summary>
    private void Render(LayoutChange change = LayoutChange.Structure)
    {
        if (change == LayoutChange.Geometry) Workspace.Place();
        else Workspace.Sync();

        var geometry = Layout.Geometry;
        var area = geometry.Unobstructed;
        var covered = Covered;
        var hidden = covered || geometry.Maximized is not null || Stage.Off;

        StatusBar.Position = new Vector2((float)geometry.StatusBar.X, (float)geometry.StatusBar.Y);
        StatusBar.Size = new Vector2((float)geometry.StatusBar.Width, (float)geometry.StatusBar.Height);

        Stage.Unobstructed = area;
        Stage.VisibleShare = geometry.VisibleStageShare;
        Stage.Covered = geometry.Maximized is not null;
        Labels.Obstacles = geometry.Obstacles;
        Labels.Visible = !hidden;
        Scrims.Sync(geometry.Zones, hidden);
        Hud.Sync(area, geometry.Floating.Select(pair => pair.Value).ToList(), Layout.CollapsedAll, hidden);
        FocusRing.Sync(area, Hud.TopRowBottom);
        FocusRing.Visible = !hidden;
        Peeks.Paused = covered;
        _allClosed?.Sync(area);
        _crashRecovery?.Sync(area, covered);

        if (Stage.Off && _flat is null)
        {
            _flat = new ColorRect { Name = "FlatBackground", Color = AlteTor.Game.Theme.GamePalette.Background, MouseFilter = MouseFilterEnum.Ignore };
            _flat.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(_flat);
            // Beneath everything, the stage included.
            MoveChild(_flat, 0);
        }
        if (_flat is not null) _flat.Visible = Stage.Off;
    }

    /// <summary>The flat colour behind a window whose stage is turned off; made the first time it is.</summary>
    private ColorRect? _flat;

    /// <summary>The spacing settings last seen: the appearance save fires for light/dark and changed preferences too, and a rebuild
    /// that nothing asked for frees the cell a focus was waiting on (see HighContrastTest).</summary>
    private (Density, DensityAdjustment) _spacing;

    private void OnThemeChanged()
    {
        var theme = Context.Host.ThemeOptions;
        var spacing = (theme.Density, theme.Adjustment);
        // Only a change in density or adjustment rebuilds the workspace; any other theme save
        // returns here.
        if (spacing == _spacing) return;
        _spacing = spacing;

        // A rebuild frees every cell, and GrabFocus on a freed node is a broken handle the engine spews forever: the focus
        // inside the workspace is found again by its path after the rebuild.
        var focused = GetViewport().GuiGetFocusOwner();
        var path = focused is { } inside && Workspace.IsAncestorOf(inside) ? Workspace.GetPathTo(inside) : null;

        Workspace.Rebuild();
        Render();

        // Regrabbed a frame later, after the rebuilt cells are in the tree. GetNodeOrNull returns
        // null when the rebuild no longer has a node at that path, and then focus is simply not
        // restored.
        if (path is not null) Callable.From(() =>
        {
            (Workspace.GetNodeOrNull<Control>(path))?.GrabFocus();
        }).CallDeferred();
    }

    /// <summary>What the entry layer's state asks of the surrounding shell: panels reach above the whole window while it is up,
    /// and the stage takes the keyboard and the marquee back once it goes — the choice itself grabbed nothing, and a window whose
    /// focus sits in a freed control stops answering (the geometry reports it from PickVisuals). The regions layer moves the
    /// living-surface focus into the entry stack the moment it appears (it listens to the same VisibilityChanged), so this
    /// handler hands focus back to the stage ONLY when focus is still up in the now hidden entry — going out of a lit story
    /// without a click, and the whole region reported everywhere the stage normally is for as long as it sat in its capture
    /// (RuntimeScenes.EntryFocusTest) — and never once the card or the server list grabbed it, which they always do (the
    /// Activity hub's guide: the settings' close lands focus on Guide, in the Activity top tab).</summary>
    private void OnEntryChanged()
    {
        bool shown = Entry.Visible;
        UpdateTitle();
        // The focus handoff only runs when visibility actually flips, while Render and the title
        // update run on every change.
        if (shown != _entryShown)
        {
            _entryShown = shown;
            if (shown)
            {
                // Once, on appearing: it stands over an unsettled frame and the hitboxes it falls to elsewhere while it is up.
                Layout.EndPeek();

                // Introduced layers are not reachable while it stands (their pointers do not reach it): a palette open when the
                // server opens everything would keep answering there, and the closed guide's tiny interactions fire in whatever
                // window was last open.
                Palette.Close();

                // The guide's tour steps are tiny: a stale remembered target from before the server opened what came back.
                Context.ForgetRecent();

                // The server opened everything, whatever was presented before it: a card left standing guards the dialogues the
                // window below them is about to give back (GameSession.ForgetNotifications, and OnWindowsChanged's sweep).
                Context.Host.ForgetNotifications();

                // Toasts are cleared in every window's shell, not just this one.
                foreach (var shell in Context.Host.Windows.All) shell.Toasts.Clear();
                Stage.StartDrift();
            }
            else
            {
                Stage.EndDrift();

                // What the window held: the living surfaces handoff, mirrored — the question belongs to the stage anywhere else,
                // the player's living context, not whichever panel the window last sent a click to. But ONLY while the focus
                // is still up in the now hidden entry, or up nowhere: landing here once the card or the server list took it
                // (the Activity hub's path — its guide is a tab and opens over the story, and its close lands focus on Guide)
                // would undo that, hand the controls button back to the living layer, and pin the whole window as reported through
                // its capture (what RuntimeScenes.EntryFocusTest measures: keys from the left lede gone for as long as the
                // story layer sat under the stack).
                var focus = GetViewport().GuiGetFocusOwner();
                // The stage takes focus only when nothing has focus or focus is still inside the
                // hidden entry layer.
                if (focus is null || Entry.IsAncestorOf(focus))
                    Stage.GrabFocus();
            }
        }

        Render();
    }

    /// <summary>Whether the entry layer was visible when last seen (see <see cref="OnEntryChanged"/>).</summary>
    private bool _entryShown;
}
