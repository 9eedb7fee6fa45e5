using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.Domain;
using AlteTor.Game.Input;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Universe;
using AlteTor.Workspace;
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace AlteTor.Game.Stage;

/// <summary>
/// A window's place in the shell. The scene holds the 3D viewport and the picking; the
/// window holds the frame, the toolbar, the toggles, the breadcrumb and the find box.
/// </summary>
public partial class StageHost : Control
{
    /// <summary>Motion bigger than this, in pixels, is a drag and not a click.</summary>
    private const double DragThreshold = 5.0;

    /// <summary>Radians of turn for every pixel dragged.</summary>
    private const double OrbitPerPixel = 0.0055;

    /// <summary>The keyboard's turn, in radians, and its pan step.</summary>
    public const double
        OrbitStep = 0.08,
        PanStep = 0.10;

    /// <summary>The keyboard's zoom step, not the player's: a key is one press, not a wheel's clicks.</summary>
    public const double KeyZoomIn = 0.7, KeyZoomOut = 1.43;

    /// <summary>The view a system is refound on, and how far the overview stands off.</summary>
    private const double HomePitch = 0.22, HomeRadii = 4.2;

    /// <summary>The node group every stage host joins.</summary>
    public const string Group = "stage-hosts";

    /// <summary>How often the refresh rate may be read.</summary>
    private const double RefreshReadSeconds = 5.0;

    /// <summary>How far the system overview stands off, in jump radii.</summary>
    private const double OverviewJumpRadii = 1.65;

    /// <summary>The farthest the eye may go, in metres.</summary>
    public const double GalaxyMaximumDistance = 1.89214609451616e21;

    /// <summary>The zoom for one wheel click in and one out.</summary>
    public const double WheelIn = 0.84, WheelOut = 1.19;

    /// <summary>Where the galaxy overview and the neighbourhood stand off, in metres.</summary>
    public const double GalaxyOverviewDistance = 1.608324180338736e21;
    public const double NeighbourhoodDistance = 7.56858437806464e17;

    private readonly List<StageProjection> _projections = [];
    private readonly List<StageObject> _selected = [];

    /// <summary>Reused across picks, so the picking ladder allocates nothing new each time.</summary>
    private readonly List<PickCandidate> _candidates = [];
    private readonly List<StageObject> _candidateObjects = [];
    private readonly List<string> _candidateIds = [];
    private readonly StageMotion _motion = new();
    private readonly StageFraming _framing = new();
    private readonly GraphicsPreparation _preparation = new();
    private readonly CameraHistory<StageView> _history = new(new SameView());
    private readonly GalaxyLevels _levels = new();
    private readonly HeightStalks _stalks = new();
    private SectorCache _sectors;
    private GalaxyBudget _galaxyBudget;
    private double _pitchBeforeTopDown, _refreshReadAt = double.NegativeInfinity;
    private AppHost _host;
    private StageScheduler _scheduler;
    private bool _preparingShown;
    private QualityTier? _lookTier;

    /// <summary>The viewport whose GPU render time is measured.</summary>
    private Rid _viewportRid;
    private double _refreshHz, _animationSeconds, _universeRate;
    private CameraPose _pose;
    private long _homeStar;
    private GalaxyState _galaxyState;
    private double _homeYaw;
    private bool _heldStill;
    private Vector2 _pressAt;
    private MouseButton _pressButton;
    private bool _panDrag, _dragging, _doubleClicked;
    private double _lastInputAt, _lastWindowInputAt;
    private Window _inputWindow;
    private DateTimeOffset _epoch;
    private Double3[] _truth = [];
    /// <summary>
    /// Starts true so the first tick draws.
    /// </summary>
    private bool _forceRender = true;

    /// <summary>Every host in the tree, for the loop's shared rest.</summary>
    private static readonly List<StageHost> Live = [];

    /// <summary>The slow automatic turn, stopped by any input.</summary>
    public StageDrift Drift { get; } = new();
    public double VisibleShare { get; set; } = 1.0;

    /// <summary>
    /// Starts at the rest for the fastest rate until the first tick sets it.
    /// </summary>
    public int LoopSleepMicroseconds { get; private set; } = RenderScheduler.LoopSleepMicroseconds(StageRate.Full);
    public int FpsCap { get; private set; } = 60;

    public event Action<StageObject?> Picked;
    public event Action<StageObject> Toggled;
    public event Action<StageObject?, Vector2> MenuRequested;
    public event Action GraphicsChanged;

    /// <summary>Asked at aim time whether the bottom sheet is drawn; while it is, nothing is framed.</summary>
    public Func<bool> FramingHeld { get; set; }

    /// <summary>Still compiling. The host asks this to hold the sheet closed.</summary>
    public bool PreparingGraphics => _preparation.Preparing;

    /// <summary>Whether anywhere has been left to go back to or forward again.</summary>
    public bool CanGoBack => _history.CanGoBack;
    public bool CanGoForward => _history.CanGoForward;
    public FrameOffset FrameOffset => _framing.Offset;
    public FrameOffset FrameTarget => _framing.Target;
    public StageView CurrentView => new(Focus, Rig.View);

    public event Action<ShellAction> ShortcutPressed;
    public event Action SelectionChanged;
    public event Action Rendered;

    public SubViewport Viewport3D { get; private set; }
    public StageWorld World { get; private set; }
    public OrbitRig Rig { get; private set; }
    public GalaxyField Galaxy { get; private set; }

    /// <summary>What is shown of the galaxy for the current camera; the shell's legend asks it.</summary>
    public GalaxyLevels Levels => _levels;

    /// <summary><c>true</c> while the window looks straight down, which the shell shows on the toggle.</summary>
    public bool TopDown => _stalks.Shown;

    /// <summary>
    /// The galaxy's share of the frame on each of its three scales; the legend asks
    /// <see cref="GalaxyLegend.InView"/> which of its parts are shown.
    /// </summary>
    public GalaxyState GalaxyState => _galaxyState;

    /// <summary>
    /// The galaxy's parts that are shown now, in the order the legend lists them; the galaxy
    /// panel's tooltip reads this so a first visit finds out what the picture is made of.
    /// </summary>
    public IReadOnlyList<GalaxyLegendEntry> GalaxyLegendInView =>
        GalaxyLegend.InView(_galaxyState.LocalAlpha, _galaxyState.CloudAlpha,
            _galaxyState.ImpostorAlpha, _galaxyState.LinkAlpha, _galaxyState.StalkAlpha, _galaxyState.CoreAlpha);

    public event Action TopDownChanged;
    public PlaceholderSystem StarSystem { get; private set; }
    public SystemView View { get; private set; }
    public StageObject? Selection { get; private set; }
    public IReadOnlyList<StageObject> Selected => _selected;
    public StageObject Focus { get; private set; }

    // The shell's state of the window, set before the host is in the tree.
    public LogicalRect Unobstructed { get; set; }
    public bool Covered { get; set; }
    public bool Watching { get; set; }
    public bool HadInput { get; private set; }

    /// <summary>Where the host ended up, and off entirely, after the window's last change.</summary>
    public StageRate Rate { get; private set; }

    public bool Off { get; private set; }

    /// <summary>Where this window's stage runs, before any settings and the graphics budget. <c>null</c> in the last window.</summary>
    public StageSetting? PopOut
    {
        get => _popOut;
        set
        {
            if (_popOut == value) return;
            _popOut = value;
            ApplyWindowPlan();
        }
    }

    public long FramesRendered { get; private set; }

    /// <summary>The orbit, the physics step and the label projection for the last rendered frame.</summary>
    public double ModelMilliseconds { get; private set; }

    /// <summary>The share of <see cref="ModelMilliseconds"/> that rebuilt the night-sky field that frame (0 when nothing was rebuilt).</summary>
    public double RebuildMilliseconds { get; private set; }

    /// <summary>The three dimensional viewport's scale, read back from the renderer rather than remembered.</summary>
    public float Scale3D => Viewport3D.Scaling3DScale;

    public bool HalfRate { get; private set; }

    /// <summary>How the frame is finished, for the tier this window runs at (<see cref="StageQuality.For"/>).</summary>
    public StageLook Look { get; private set; }
    public IReadOnlyList<StageProjection> Projections => _projections;

    /// <summary>
    /// Test-only: when set and no launch option gives a scale, the scheduler renders the 3D
    /// viewport at this scale, so picking and rendering are tested at a known render scale.
    /// </summary>
    public double? ScaleOverride { get; set; }

    /// <summary>
    /// Test-only: when set, pins the simulated clock, which is what the orbital
    /// positions, the day-night cycle and the streaked stars are computed from;
    /// <c>UniverseTime</c> reads it back. Only for tests that need a still system.
    /// </summary>
    public double? FixedUniverseTime { get; set; }

    /// <summary>
    /// Test-only: when set, pins the animation clock to this value, so a picking
    /// target's screen position cannot drift between samples.
    /// </summary>
    public double? FixedAnimationSeconds { get; set; }

    /// <summary>
    /// For tests. Freezes both clocks and the camera's motion, so pixels and picking
    /// can be compared from one frame to the next.
    /// </summary>
    public void HoldStill()
    {
        FixedUniverseTime = 0.0;
        FixedAnimationSeconds = 0.0;
        _heldStill = true;
        Rig.ReducedMotion = true;
        Drift.ReducedMotion = true;
    }

    /// <summary>Starts the drift: far out from the star, turning slowly until the player takes over.</summary>
    public void StartDrift()
    {
        Focus = StageObject.Star;
        double radius = StarSystem.StarRadiusM, distance = 3.027433751225856e18;
        Rig.FlyTo(radius, distance, 0.0);
        // FlyTo sets the target, and Place then puts the eye there at the drift's pitch at once.
        Rig.Place(Rig.Yaw, 0.32, distance);
        Drift.Active = true;
        _forceRender = true;
    }

    /// <summary>Hands the view back to the player, framing the home body.</summary>
    public void EndDrift()
    {
        if (!Drift.Active) return;
        Drift.Active = false;
        var home = StarSystem.HomeBody;
        Focus = new StageObject(home);
        double radius = StarSystem.Bodies[home].RadiusM;
        Rig.FlyTo(radius, radius * HomeRadii, 0.0);
        // Reduced motion places the eye outright; otherwise LookFrom turns to the home bearing.
        if (Rig.ReducedMotion) Rig.Place(_homeYaw, HomePitch, radius * HomeRadii);
        else Rig.LookFrom(_homeYaw, HomePitch);
        _forceRender = true;
    }

    /// <summary>
    /// Stop rendering. A GodotSharp panel can be closed without its node leaving the
    /// tree, so leaving the screen is not enough — the viewport must be told.
    /// </summary>
    public void TurnOff()
    {
        Off = true;
        Visible = false;
        Rate = StageRate.Stopped;
        // The viewport stops updating and its GPU timing is switched off, and the global rest is
        // rewritten without this host.
        Viewport3D.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        RenderingServer.ViewportSetMeasureRenderTime(_viewportRid, false);
        LoopSleepMicroseconds = RenderScheduler.LoopSleepMicroseconds(Rate);
        WriteLoopSleep();
        GraphicsChanged?.Invoke();
    }

    private void TurnOn()
    {
        Off = false;
        Visible = true;
        RenderingServer.ViewportSetMeasureRenderTime(_viewportRid, true);
        _forceRender = true;
        GraphicsChanged?.Invoke();
    }

    /// <summary>Applies the plan for this window's stage: its budget, its rate cap and whether it runs at all.</summary>
    private void ApplyWindowPlan()
    {
        // Before Build there is no scheduler, so a PopOut set early is only stored, and the plan
        // is first applied from ApplyLook in Build.
        if (_host is null) return;
        // The applied tier wins over the chosen one, so the plan follows what the look was
        // actually set to.
        var plan = WindowStages.For(_popOut is null, _popOut.GetValueOrDefault(), _lookTier ?? Tier);
        _scheduler.Tier = plan.Budget;
        _scheduler.RateCap = plan.RateCap;
        // Only a host turned off by its setting comes back on with it. A host turned off through
        // TurnOff by other code stays off.
        if (plan.Off && !Off)
        {
            _offBySetting = true;
            TurnOff();
        }
        else if (!plan.Off && Off && _offBySetting)
        {
            _offBySetting = false;
            TurnOn();
        }
    }

    /// <summary>Whether this host was turned off from its window's setting, and so comes on again when that setting asks.</summary>
    private bool _offBySetting;
    private StageSetting? _popOut;

    /// <summary>Writes the shortest rest of any window's stage into the whole application.</summary>
    private static void WriteLoopSleep()
    {
        // Hosts that are off are skipped. When none runs, the rest for the off rate is written, so
        // the application still sleeps.
        int least = int.MaxValue;
        foreach (var host in Live)
            if (!host.Off) least = Math.Min(least, host.LoopSleepMicroseconds);
        OS.LowProcessorUsageModeSleepUsec = least == int.MaxValue
            ? RenderScheduler.LoopSleepMicroseconds(StageRate.Stopped) : least;
    }

    /// <summary>
    /// Flies to what <paramref name="address"/> names on this stage: the system overview for
    /// its star, the object itself otherwise; <c>false</c> when nothing here has that address.
    /// </summary>
    public bool FrameAt(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (ObjectOf(address) is not { } target) return false;
        if (target.IsStar) Overview();
        else FlyTo(target);
        return true;
    }

    /// <summary>
    /// Restores a stored framing, distance in units of the focus star, without
    /// announcing it: the player did not ask to move.
    /// </summary>
    public StageCameraView PlaceCamera(StageCameraView view)
    {
        Drift.Active = false;
        // The distance is stored in radii of whatever the rig is focused on now.
        Rig.Place(double.DegreesToRadians(view.YawDegrees),
            double.DegreesToRadians(view.PitchDegrees),
            view.DistanceRadii * Rig.FocusRadius);
        _forceRender = true;
        // Gives back what was placed. The pitch is read back from the rig, and the distance falls
        // back to the request when the focus has no radius.
        return new StageCameraView(view.YawDegrees,
            double.RadiansToDegrees(Rig.Pitch),
            Rig.FocusRadius > 0 ? Rig.Distance / Rig.FocusRadius : view.DistanceRadii);
    }

    /// <summary>
    /// Restores a stored viewpoint in one movement: the focus it was focused on, its
    /// angle, its distance and its pan. One call rather than three, so a restore that
    /// fails part way through has not already shifted the view to the new focus.
    /// </summary>
    public void PlaceView(StageObject focus, StageCameraView view, Double3 pan)
    {
        // FlyTo sets the focus radius that the stored distance is multiplied by, so it must come
        // first. It also records the jump and marks input.
        FlyTo(focus);
        Drift.Active = false;
        Rig.Place(new OrbitView(double.DegreesToRadians(view.YawDegrees),
            double.DegreesToRadians(view.PitchDegrees),
            view.DistanceRadii * Rig.FocusRadius, pan));
        _forceRender = true;
    }

    /// <summary>Restores a stored viewpoint wholly, the pan included.</summary>
    public void PlaceRig(StageObject focus, OrbitView view)
    {
        FlyTo(focus);
        Drift.Active = false;
        Rig.Place(view);
        _forceRender = true;
    }

    /// <summary>Simulated seconds, the clock that moves the orbits and the day-night cycle.</summary>
    public double UniverseTime { get; private set; }

    /// <summary>The zoom level, which stages decide what gets drawn.</summary>
    public StageLevel Level
    {
        get
        {
            if (Rig.Distance > 4.7303652362904e15)
                return StageLevel.Galaxy;
            // A body counts as the level only within 60 of its radii. Farther off, the level is
            // the system.
            return Focus.IsBody && Rig.Distance < StarSystem.Bodies[Focus.Index].RadiusM * 60.0
                ? StageLevel.Body : StageLevel.System;
        }
    }

    /// <summary>
    /// Acts on a <see cref="ShellAction"/>. The levels step inward one scale at a time;
    /// the keys act on the view; the toolbar's jumps are their own methods.
    /// </summary>
    public bool Act(ShellAction action)
    {
        switch (action)
        {
            case ShellAction.Overview: LevelOverview(); return true;
            case ShellAction.TopDownView: ToggleTopDown(); return true;
            case ShellAction.FrameSelection: FrameSelection(); return true;
            case ShellAction.ZoomIn: Zoom(KeyZoomIn); return true;
            case ShellAction.ZoomOut: Zoom(KeyZoomOut); return true;
            case ShellAction.LevelUp: LevelUp(); return true;
            case ShellAction.CameraBack: Back(); return true;
            case ShellAction.CameraForward: Forward(); return true;
            case ShellAction.FlyToSelection:
                if (Selection is not null) FlyTo(Selection.Value);
                return true;
            case ShellAction.OrbitUp: Turn(0.0, OrbitStep); return true;
            case ShellAction.OrbitDown: Turn(0.0, -OrbitStep); return true;
            case ShellAction.OrbitRight: Turn(OrbitStep, 0.0); return true;
            case ShellAction.OrbitLeft: Turn(-OrbitStep, 0.0); return true;
            case ShellAction.PanForward: Move(0.0, PanStep); return true;
            case ShellAction.PanBack: Move(0.0, -PanStep); return true;
            case ShellAction.PanLeft: Move(-PanStep, 0.0); return true;
            case ShellAction.PanRight: Move(PanStep, 0.0); return true;
            default: return false;
        }
    }

    /// <summary>Frames the current level whole: the galaxy, the focused body, or the system.</summary>
    public void LevelOverview()
    {
        switch (Level)
        {
            case StageLevel.Galaxy: GalaxyOverview(); break;
            case StageLevel.Body: FlyTo(Focus); break;
            default: Overview(); break;
        }
    }

    /// <summary>Out to the next scale: the system to its neighbourhood, the body to its system.</summary>
    public void LevelUp()
    {
        switch (Level)
        {
            case StageLevel.System: Neighbourhood(); return;
            case StageLevel.Body: Overview(); return;
        }
        // At the galaxy level there is no larger scale, so the press only counts as input.
        MarkInput();
    }

    /// <summary>Goes back along the way the window has been, to the place it looked at there.</summary>
    public bool Back()
    {
        MarkInput();
        if (!_history.TryBack(CurrentView, out var view)) return false;
        FlyBackTo(view);
        return true;
    }

    /// <summary>Comes forward again, to where an unbroken run of going back began.</summary>
    public bool Forward()
    {
        MarkInput();
        if (!_history.TryForward(CurrentView, out var view)) return false;
        FlyBackTo(view);
        return true;
    }

    private void FlyBackTo(StageView view)
    {
        Focus = view.Focus;
        // Going back or forward does not record a jump, so the history is not grown by walking it.
        Rig.FlyBack(view.View, RadiusOf(view.Focus), ClosestTo(view.Focus));
    }

    /// <summary>
    /// Remembers where the window is looking before a jump carries it somewhere new.
    /// A jump forgets the toggles, so they are reset along with it: a window can look
    /// straight down only while it has been asked to, from the place it asked at.
    /// </summary>
    private void RecordJump()
    {
        _history.Record(CurrentView);
        // Top-down is cleared with every recorded jump, and listeners are told only when it was
        // on.
        if (_stalks.Shown)
        {
            _stalks.Shown = false;
            TopDownChanged?.Invoke();
        }
    }

    private void Turn(double yaw, double pitch) { Rig.Orbit(yaw, pitch); MarkInput(); }
    private void Move(double right, double forward) { Rig.Pan(right, forward); MarkInput(); }

    public void Build(AppHost host, StageResources shared = null)
    {
        _host = host;
        _lastInputAt = host.UiClock.Seconds;
        _lastWindowInputAt = _lastInputAt;
        Name = "Stage";
        AddToGroup(Group);
        SetAnchorsPreset(LayoutPreset.FullRect);
        FocusMode = FocusModeEnum.Click;
        MouseFilter = MouseFilterEnum.Stop;
        _epoch = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        _sectors = new SectorCache(DensityTable.LoadV1(), 96);
        Galaxy = new GalaxyField(_sectors);
        var homeStar = CoreHighlight.HomeStar(_sectors);
        _homeStar = GalaxyField.IdOf(homeStar);
        StarSystem = PlaceholderSystem.Create(homeStar);
        _galaxyBudget = GalaxyBudget.For(Tier);
        Galaxy.Update(StarSystem.StarPosition, _galaxyBudget.Stars);
        View = StarSystem.View();
        // One slot per body, filled in place each frame by PositionsAt.
        _truth = new Double3[StarSystem.Bodies.Count];

        Viewport3D = new SubViewport
        {
            Name = "Viewport3D",
            OwnWorld3D = true,
            GuiDisableInput = true,
            TransparentBg = false,
            HandleInputLocally = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(Viewport3D);
        _viewportRid = Viewport3D.GetViewportRid();
        RenderingServer.ViewportSetMeasureRenderTime(_viewportRid, true);
        // The colours of the orbits, the links, the stalks and the core glow.
        World = new StageWorld
        {
            OrbitColor = Game.Theme.GamePalette.Accent,
            LinkColor = Game.Theme.GamePalette.WithAlpha(Game.Theme.GamePalette.Info, 0.40f),
            StalkColor = Game.Theme.GamePalette.WithAlpha(Game.Theme.GamePalette.LineStrong, 0.35f),
            CoreColor = Game.Theme.GamePalette.WithAlpha(Game.Theme.GamePalette.Accent, 0.6f),
        };
        World.Build(Galaxy, StarSystem, shared, _galaxyBudget);
        Viewport3D.AddChild(World);
        // The scheduler must exist before ApplyLook, which applies the window plan and writes the
        // scheduler's tier and rate cap.
        _scheduler = new StageScheduler(Tier);
        var bootLook = _preparation.Next(Tier, false, 0);
        ApplyLook(bootLook ?? Tier);

        var start = StarSystem.HomeBody;
        Focus = new StageObject(start);
        var body = StarSystem.Bodies[start];
        // The eye's bearing is taken from the star's direction as seen from the home body.
        var sun = (-StarSystem.PositionOf(start, 0.0)).Normalized;
        // Atan2(X, Z) is the bearing about the vertical axis. Adding 1.2 rad puts the eye off to
        // the side of that bearing.
        var eyeBearing = Math.Atan2(sun.X, sun.Z);
        _homeYaw = eyeBearing + 1.2;
        Rig = new OrbitRig(_homeYaw, HomePitch, body.RadiusM * HomeRadii, body.RadiusM)
        {
            // Overridden every frame by the live setting, which follows the player's
            // graphics choice.
            ReducedMotion = false,
            MaximumDistance = GalaxyMaximumDistance,
        };

        // The handlers are hooked only after the rig exists, because FitViewport forces a render
        // that reads it.
        Resized += FitViewport;
        VisibilityChanged += RequestRender;
        FitViewport();
    }

    /// <summary>Selects whatever it is given, or nothing.</summary>
    public void Select(StageObject? target)
        => SetSelection(target is { } one ? new[] { one } : []);

    /// <summary>
    /// Selects every object once, in the order given: <see cref="Selection"/> is the last of
    /// them, or nothing.
    /// </summary>
    public void SetSelection(IReadOnlyList<StageObject> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var selected = new List<StageObject>(targets.Count);
        // A duplicate keeps its first position, so the last distinct object given becomes the
        // selection.
        foreach (var target in targets)
            if (!selected.Contains(target))
                selected.Add(target);

        // The change is measured against the old list before it is overwritten. Order counts, so
        // the same objects in another order still count as a change.
        bool changed = !SameObjects(selected);
        _selected.Clear();
        _selected.AddRange(selected);
        Selection = _selected.Count > 0 ? _selected[^1] : null;
        // A galaxy star, or no selection, leaves the world with no selected index.
        World.Selected = Selection is { IsGalaxyStar: false } star ? star.Index : null;
        _forceRender = true;
        if (changed) SelectionChanged?.Invoke();
    }

    /// <summary>Adds or removes one object from a 3D multi-selection, as a star-list click does.</summary>
    public void Toggle(StageObject target)
    {
        var selected = new List<StageObject>(_selected);
        // An object not yet selected is added last, and so becomes the selection.
        if (!selected.Remove(target))
            selected.Add(target);
        SetSelection(selected);
    }

    private bool SameObjects(List<StageObject> objects)
    {
        if (objects.Count != _selected.Count) return false;
        for (int i = 0; i < objects.Count; i++)
            if (objects[i] != _selected[i]) return false;
        return true;
    }

    /// <summary>Flies to any object in the scene at a useful distance from it.</summary>
    public void FlyTo(StageObject target)
    {
        // The jump is recorded before the focus changes, so the history holds the view being left.
        RecordJump();
        Focus = target;
        double radius = RadiusOf(target);
        // A galaxy star always gets the same distance. The star gets 14 of its radii, and a body
        // 4.2, so a body of radius 6.4e6 m is framed from about 2.7e7 m.
        double distance = target.IsGalaxyStar ? GalaxyStarDistance
            : target.IsStar ? radius * 14.0 : radius * HomeRadii;
        Rig.FlyTo(radius, distance, ClosestTo(target));
        MarkInput();
    }

    /// <summary>How far the eye stands from a galaxy star it flies to, in metres.</summary>
    public static double GalaxyStarDistance => 3.78429218903232e17;

    /// <summary>Where a galaxy star stands, as a location the eye can measure from.</summary>
    public SplitLocation GalaxyLocationOf(long star)
    {
        var found = Galaxy.Find(star)
            ?? throw new ArgumentException($"No star {star}.", nameof(star));
        return new SplitLocation(GalaxyField.PositionOf(found), Double3.Zero);
    }

    /// <summary>Where something stands for the window, as an offset it can measure from its eye.</summary>
    public SplitLocation LocationOf(StageObject target)
        => target.IsGalaxyStar ? GalaxyLocationOf(target.GalaxyStar)
            : target.IsStar ? View.LocationOf(-1) : View.LocationOf(target.Index);

    /// <summary>
    /// Out to where one system frames whole. The bearing is kept, so the overview shows
    /// the system rather than swinging to a new side.
    /// </summary>
    public void Overview()
    {
        RecordJump();
        Focus = StageObject.Star;
        Rig.FlyTo(StarSystem.StarRadiusM, OverviewJumpRadii * StarSystem.JumpRadiusM, 0.0);
        Rig.LookFrom(Rig.Yaw, 0.62);
        MarkInput();
    }

    /// <summary>Out until the galaxy fills the frame, keeping the bearing.</summary>
    public void GalaxyOverview()
    {
        RecordJump();
        Focus = StageObject.Star;
        Rig.FlyTo(StarSystem.StarRadiusM, GalaxyOverviewDistance, 0.0);
        Rig.LookFrom(Rig.Yaw, 1.2);
        MarkInput();
    }

    /// <summary>
    /// Out until the stars tens of lightyears around show, with the focus back on the star.
    /// </summary>
    public void Neighbourhood()
    {
        RecordJump();
        Focus = StageObject.Star;
        Rig.FlyTo(StarSystem.StarRadiusM, NeighbourhoodDistance, 0.0);
        Rig.LookFrom(Rig.Yaw, 0.62);
        MarkInput();
    }

    /// <summary>
    /// Flips the window between the pitch it had and straight down at the plane, and shows or
    /// hides the stalks with it: the toggle asks that the stars be read one from another.
    /// </summary>
    public void ToggleTopDown()
    {
        MarkInput();
        if (_stalks.Shown)
        {
            _stalks.Shown = false;
            Rig.TurnPitchTo(_pitchBeforeTopDown, 0.30);
        }
        else
        {
            _stalks.Shown = true;
            // The pitch before top-down is kept, so a second toggle returns to it.
            _pitchBeforeTopDown = Rig.View.Pitch;
            Rig.TurnPitchTo(1.45, 0.30);
        }
        TopDownChanged?.Invoke();
    }

    public void FrameSelection() => FlyTo(Selection ?? Focus);

    public void Zoom(double factor) { Rig.Zoom(factor); MarkInput(); }

    /// <summary>
    /// Zooms at the pointer: out stays where it is, in toward the object under the
    /// cursor so wheeling onto a body narrows onto it instead of into empty space.
    /// </summary>
    public void ZoomAt(Vector2 position, double factor)
    {
        MarkInput();
        // Zooming out never picks, so it costs nothing and keeps the current focus.
        if (factor >= 1.0)
        {
            Rig.Zoom(factor);
            return;
        }
        if (PickAt(position) is { } target)
        {
            // The object under the pointer becomes the focus first. The zoom then closes on it
            // with no extra pivot.
            if (target != Focus) HandOver(target);
            Rig.ZoomAt(factor, Double3.Zero);
            return;
        }
        // Empty space: dolly toward the pointer's own ray, not across the
        // whole view, so both zoom directions agree on what they centre.
        Rig.ZoomAt(factor, PointerPivot(position));
    }

    /// <summary>Cuts the eye across to another object's tangent, keeping the direction.</summary>
    public void HandOver(StageObject target)
    {
        // Unlike FlyTo, this records no jump, so a wheel onto a body leaves no history.
        Focus = target;
        Rig.HandOver(LocationOf(target), RadiusOf(target), ClosestTo(target));
    }

    private double RadiusOf(StageObject target) =>
        target.IsBody ? StarSystem.Bodies[target.Index].RadiusM : StarSystem.StarRadiusM;

    /// <summary>How close the eye may come, in metres: a lightyear for a galaxy star, no limit otherwise.</summary>
    private static double ClosestTo(StageObject target) =>
        target.IsGalaxyStar ? Units.MetersPerLightYear : 0.0;

    /// <summary>
    /// The address code each handle carries, for the provenance rows of the body the
    /// player picked. The star's code is the system's own; the core has none.
    /// </summary>
    public string CodeOf(StageObject target)
        => target.IsGalaxyStar ? Galaxy.Find(target.GalaxyStar)?.Code ?? ""
        : target.IsStar ? StarSystem.Code
        : target.IsCore ? ""
        : StarSystem.Bodies[target.Index].Code;

    /// <summary>
    /// Where a body carries this address code on the stage: the star itself when the
    /// code is the system's, otherwise the body that gave it out, or a galaxy star;
    /// <c>null</c> when nothing here does.
    /// </summary>
    public StageObject? ObjectOfCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        if (code == StarSystem.Code) return StageObject.Star;
        for (int i = 0; i < StarSystem.Bodies.Count; i++)
            if (StarSystem.Bodies[i].Code == code) return new StageObject(i);
        long star = Galaxy.IdOfCode(code);
        // The home star's galaxy id gives null. Here it is named only by the system's code.
        return star < 0 || star == _homeStar ? null : StageObject.InGalaxy(star);
    }

    /// <summary>
    /// The panel address of an object, from the same methods the index's links use.
    /// </summary>
    public PanelAddress AddressOf(StageObject target)
        => target.IsBody
            ? PanelCatalog.BodyAddress(StarSystem.Bodies[target.Index].AddressArg)
            : PanelCatalog.SystemAddress(CodeOf(target));

    /// <summary>
    /// The entity an object stands for, so the shell's cross-linking services and the
    /// group-drag entity resolver see the same refs the body picks already give them.
    /// </summary>
    public EntityRef EntityOf(StageObject target)
        => PanelCatalog.EntityOf(AddressOf(target))
           ?? throw new InvalidOperationException($"No entity for {target}.");

    /// <summary>
    /// Where this window has the entity's thing on the stage: the body whose code
    /// they share, the star for the system; <c>null</c> when neither is this window's.
    /// </summary>
    public StageObject? ObjectOf(EntityRef entity)
    {
        var address = PanelCatalog.AddressOf(entity);
        return address is null ? null : ObjectOf(address);
    }

    /// <summary>
    /// What a panel address names on this stage: the star or a galaxy star for a system,
    /// a body for a body; <c>null</c> where nothing here has it.
    /// </summary>
    public StageObject? ObjectOf(PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.Type is "system" && address.Args.Count == 1)
        {
            if (address.Args[0] == StarSystem.Code) return StageObject.Star;
            long star = Galaxy.IdOfCode(address.Args[0]);
            // As for codes, the home star is reached only through the system's code.
            return star < 0 || star == _homeStar ? null : StageObject.InGalaxy(star);
        }

        if (address.Type is "body" && address.Args.Count == 1)
        {
            int index = StarSystem.IndexOfAddressArg(address.Args[0]);
            return index < 0 ? null : new StageObject(index);
        }

        return null;
    }

    /// <summary>Where something stands on screen and how close the camera currently is to it.</summary>
    public StageProjection? ProjectionOf(StageObject target)
    {
        foreach (var projection in _projections)
            if (projection.Object == target)
                return projection.Visible ? projection : null;
        return null;
    }

    /// <summary>Where a galaxy star lands on screen, for the hover ring and the right-click menu.</summary>
    public StageProjection? ProjectionOfGalaxyStar(long star)
    {
        var (at, sizePx, visible, depth) =
            ScreenOf(_pose, GalaxyLocationOf(star).OffsetFrom(_pose.Eye), 0.0);
        return visible
            ? new StageProjection(star == _homeStar ? StageObject.Star : StageObject.InGalaxy(star), at, sizePx, true, depth)
            : null;
    }

    /// <summary>The stage viewport's pixel size, for tests that assert it; at least one pixel each way.</summary>
    public Vector2I PhysicalSize
    {
        get
        {
            float scale = IsInsideTree() ? GetWindow().ContentScaleFactor : 1f;
            // For example, an 800 by 600 control at a content scale of 1.5 gives 1200 by 900. Each
            // side is at least one pixel.
            return new Vector2I(Math.Max(1, Mathf.RoundToInt(Size.X * scale)),
                Math.Max(1, Mathf.RoundToInt(Size.Y * scale)));
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationEnterTree)
        {
            // Every host in the tree joins Live, which WriteLoopSleep reads.
            Live.Add(this);
            _inputWindow = GetWindow();
            _inputWindow.WindowInput += OnWindowInput;
            // Entering the tree before Build has no viewport to fit.
            if (Viewport3D is not null) FitViewport();
        }
        else if (what == NotificationExitTree)
        {
            // The window's input handler is removed on leaving, so a closed host no longer counts
            // window input.
            Live.Remove(this);
            if (_inputWindow is not null)
            {
                _inputWindow.WindowInput -= OnWindowInput;
                _inputWindow = null;
            }
        }
    }

    /// <summary>Any input anywhere in the window counts as the window being used.</summary>
    private void OnWindowInput(InputEvent _)
    {
        if (_host is not null) _lastWindowInputAt = _host.UiClock.Seconds;
    }

    public override void _Draw()
    {
        DrawTextureRect(Viewport3D.GetTexture(), new Rect2(Vector2.Zero, Size), false);
    }

    private void FitViewport()
    {
        var physical = PhysicalSize;
        if (Viewport3D.Size != physical) Viewport3D.Size = physical;
        _forceRender = true;
        QueueRedraw();
    }

    /// <summary>Asks for the next frame to be drawn.</summary>
    public void RequestRender() => _forceRender = true;

    public override void _Process(double delta)
    {
        if (Off) return;
        // A tier returned while graphics are still being prepared is applied before the scheduler
        // runs, so this frame's plan uses it.
        if (_preparation.Next(Tier, _scheduler.WarmingUp && Rate != StageRate.Stopped, delta) is { } recovered)
            ApplyLook(recovered);

        // The size is checked every frame because a move to a screen with another content scale
        // changes the physical size without a resize.
        if (Viewport3D.Size != PhysicalSize) FitViewport();
        double seconds = _host.UiClock.Seconds;
        // The settings are copied into the rig each frame, which is what overrides the value given
        // at build.
        Rig.ReducedMotion = _heldStill || _host.ThemeOptions.ReducedMotion;
        Rig.Controls = _host.Settings.Camera;
        Rig.Comfort = _host.Settings.Comfort;
        World.FieldOfView = (float)_host.Settings.Comfort.VerticalFieldOfView;
        Drift.ReducedMotion = Rig.ReducedMotion;
        _framing.ReducedMotion = Rig.ReducedMotion;
        _framing.Held = FramingHeld?.Invoke() ?? false;
        _framing.Aim(Size.X, Size.Y, ViewRects.ToView(Unobstructed));
        // A covered window shows nothing, whatever share it would otherwise have.
        double share = Covered ? 0.0 : VisibleShare;
        var activity = new StageActivity(WindowMinimized, Covered, share, Watching,
            Rig.IsMoving || _framing.Moving,
            seconds - _lastInputAt, seconds - _lastWindowInputAt,
            Math.Max(_motion.FastestMotion, Drift.ScreenSpeed(Size.Length() / 2f)),
            _motion.DecorativeAnimation);
        _scheduler.FixedScale = _host.Options.StageScale ?? ScaleOverride;
        var viewport = Viewport3D.Size;
        var tick = _scheduler.Tick(new StageFrameInput(delta, activity, viewport.X, viewport.Y, _forceRender,
            RefreshRate(seconds), RenderingServer.ViewportGetMeasuredRenderTimeGpu(_viewportRid), Engine.MaxFps));
        Rate = tick.Rate;
        FpsCap = tick.FpsCap;
        // The half rate belongs to the plan rather than to a render, so it is reported
        // whether or not this frame draws.
        bool halfRate = _scheduler.Plan?.HalfRate ?? false;
        // Listeners hear only of a change in preparing or half rate, not of every frame.
        if (_preparation.Preparing != _preparingShown || halfRate != HalfRate)
        {
            _preparingShown = _preparation.Preparing;
            HalfRate = halfRate;
            GraphicsChanged?.Invoke();
        }
        // The global rest is recomputed each frame from every live host, so the busiest window
        // sets the loop's sleep.
        LoopSleepMicroseconds = tick.LoopSleepMicroseconds;
        WriteLoopSleep();
        // A tick without an update mode leaves the viewport's mode as it was.
        if (tick.Update is { } update) Viewport3D.RenderTargetUpdateMode = update switch
        {
            StageUpdate.Always => SubViewport.UpdateMode.Always,
            StageUpdate.Once => SubViewport.UpdateMode.Once,
            _ => SubViewport.UpdateMode.Disabled,
        };
        if (!tick.Render) return;

        // The request is cleared only on a frame that actually renders. A render asked for on a
        // frame the scheduler skips is carried to the next tick.
        _forceRender = false;
        _animationSeconds = tick.AnimationSeconds;
        SetScale(tick.Scale);
        RenderFrame(tick.Elapsed);
    }

    private bool WindowMinimized =>
        GetWindow().Mode == Window.ModeEnum.Minimized
        && DisplayServer.GetName() != "headless"; // headless reports minimised

    // ------------------------------------------------------------------ input

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton button: OnButton(button); break;
            case InputEventMouseMotion motion: OnMotion(motion); break;
            case InputEventMagnifyGesture gesture:
                // The gesture factor is inverted into a zoom factor, so 1.25 gives 0.8, which
                // zooms in. The floor keeps a zero factor from dividing by zero, limiting one
                // gesture to 100 times out.
                ZoomAt(gesture.Position, 1.0 / Math.Max(gesture.Factor, 0.01));
                AcceptEvent();
                break;
            case InputEventPanGesture pan:
                Turn(-pan.Delta.X * 0.05, pan.Delta.Y * 0.05);
                AcceptEvent();
                break;
            case InputEventKey key:
                if (key.Pressed && OnKey(key)) AcceptEvent();
                break;
        }
    }

    private void OnButton(InputEventMouseButton button)
    {
        // Every button, release included, counts as input and stops the drift.
        MarkInput();
        switch (button.ButtonIndex)
        {
            case MouseButton.WheelUp:
            case MouseButton.WheelDown:
                if (button.Pressed)
                {
                    // A wheel event may report a factor under one, so it counts as at least one
                    // click. Three clicks in is 0.84³ ≈ 0.59.
                    float steps = Math.Max(1f, button.Factor);
                    bool inward = Rig.Controls.WheelZoomsIn(button.ButtonIndex == MouseButton.WheelUp);
                    ZoomAt(button.Position,
                        Math.Pow(inward ? WheelIn : WheelOut, steps));
                }
                AcceptEvent();
                return;

            case MouseButton.Xbutton1 or MouseButton.Xbutton2:
                if (button.Pressed)
                    Act(button.ButtonIndex == MouseButton.Xbutton1 ? ShellAction.CameraBack : ShellAction.CameraForward);
                AcceptEvent();
                return;

            default:
                if (button.Pressed)
                {
                    GrabFocus();
                    _pressAt = button.Position;
                    _pressButton = button.ButtonIndex;
                    // Any button other than left, or shift with left, drags to pan. A plain left
                    // drag orbits.
                    _panDrag = button.ButtonIndex != MouseButton.Left || button.ShiftPressed;
                    _dragging = false;
                    _doubleClicked = false;
                    // A double click selects what is under the pointer and flies to it; a
                    // chord is left to the single click.
                    if (button.DoubleClick && button.ButtonIndex == MouseButton.Left
                        && !ShellInput.Command(button) && PickAt(button.Position) is { } objectUnderCursor)
                    {
                        // The flag makes the left release after a double click do nothing, so the
                        // single-click selection does not overwrite it.
                        _doubleClicked = true;
                        Select(objectUnderCursor);
                        if (objectUnderCursor.IsStar && Level is StageLevel.Galaxy) Overview();
                        else FlyTo(objectUnderCursor);
                        Picked?.Invoke(objectUnderCursor);
                    }
                    AcceptEvent();
                }
                else if (button.ButtonIndex == _pressButton)
                {
                    if (button.ButtonIndex == MouseButton.Left && !_doubleClicked) LeftReleased(button);
                    else if (button.ButtonIndex == MouseButton.Right)
                    {
                        // A right drag does not pick, so the menu is offered only on a still
                        // click.
                        var pointed = _dragging ? null : PickAt(button.Position);
                        if (StageClick.Right(pointed is not null, _dragging) != StageClickIntent.None)
                            MenuRequested?.Invoke(pointed, button.Position);
                    }
                    _pressButton = MouseButton.None;
                    _dragging = false;
                    AcceptEvent();
                }
                return;
        }
    }

    private void LeftReleased(InputEventMouseButton button)
    {
        var pointed = _dragging ? null : PickAt(button.Position);
        switch (StageClick.Left(pointed is not null, ShellInput.Command(button),
            button.ShiftPressed, _dragging))
        {
            case StageClickIntent.Inspect or StageClickIntent.Clear:
                // Selects what is under the pointer, or clears the selection over empty space.
                Select(pointed);
                Picked?.Invoke(pointed);
                break;
            case StageClickIntent.Toggle when pointed is { } toggled:
                Toggle(toggled);
                Toggled?.Invoke(toggled);
                break;
        }
    }

    private void OnMotion(InputEventMouseMotion motion)
    {
        if (_pressButton == MouseButton.None) return;
        // The threshold is measured from the press point. Once crossed, every later motion drags,
        // however small.
        if (!_dragging && motion.Position.DistanceTo(_pressAt) < DragThreshold) return;

        _dragging = true;
        MarkInput();

        var delta = motion.Relative;
        if (_panDrag)
        {
            // Pan is measured in view heights, so the same gesture covers the
            // same ground at any resolution and at either zoom.
            float height = Math.Max(1f, Size.Y);
            // For example, 100 pixels on a 500-pixel-tall view pans by 0.2 × 0.93 = 0.186.
            Rig.Pan(-delta.X / height * 0.93,
                delta.Y / height * 0.93);
        }
        else
        {
            // The scene slides with the pointer.
            Rig.Orbit(-delta.X * OrbitPerPixel, delta.Y * OrbitPerPixel);
        }
        AcceptEvent();
    }

    /// <summary>
    /// The shell's chords reach this window through its own controller, so the same
    /// <see cref="ShellAction"/> means the same thing wherever it was pressed.
    /// </summary>
    private bool OnKey(InputEventKey key)
    {
        MarkInput();
        // Returning false leaves the key unhandled. Returning true marks the event accepted by the
        // caller.
        if (_host.Shortcuts.Match(ShortcutScope.Stage, ShellInput.ChordOf(key)) is not { } action)
            return false;
        // Find on stage is left to the shell when nothing is selected; when something
        // is, it is acted on here.
        if (action is ShellAction.FlyToSelection && !Selection.HasValue) return false;
        // An action this window does not act on is passed to the shell.
        if (!Act(action)) ShortcutPressed?.Invoke(action);
        return true;
    }

    private void MarkInput()
    {
        Drift.Active = false;
        HadInput = true;
        _lastInputAt = _host.UiClock.Seconds;
        _forceRender = true;
    }

    /// <summary>
    /// The closest visible object under drawn size, or <c>null</c> when nothing is beneath the
    /// click.
    /// </summary>
    private StageObject? PickAt(Vector2 position)
    {
        // Both lists are cleared together, because an index into one names the entry at the same
        // index in the other.
        _candidates.Clear();
        _candidateObjects.Clear();

        foreach (var p in _projections)
        {
            if (!p.Visible) continue;
            if (p.Object.IsGalaxyStar || p.Object.IsCore) continue;
            // The star, planets and moons get priorities 1, 2 and 3. Galaxy stars below also get
            // 1, so they rank with the star.
            int priority = p.Object.IsStar ? 1 : StarSystem.Bodies[p.Object.Index].IsMoon ? 3 : 2;
            AddCandidate(p.Object, p.Position, p.RadiusPx, priority, p.Depth);
        }

        // Galaxy stars are pickable only at the galaxy level, while the local stars are shown.
        if (Level is StageLevel.Galaxy && _levels.Local)
        {
            var stars = Galaxy.Stars;
            for (int i = 0; i < stars.Count; i++)
            {
                long id = GalaxyField.IdOf(stars[i]);
                // The home star is the system's own star, which is already a candidate through its
                // projection.
                if (id == _homeStar) continue;
                var pose = _pose;
                var relative = new SplitLocation(GalaxyField.PositionOf(stars[i]), Double3.Zero)
                    .OffsetFrom(pose.Eye);
                var (at, _, visible, depth) = ScreenOf(pose, relative, 0.0);
                // Galaxy stars carry no drawn radius, so only the pick tolerance around their
                // point can catch them.
                if (visible) AddCandidate(StageObject.InGalaxy(id), at, 0f, priority: 1, depth);
            }
        }

        // Each candidate's id is its index in _candidateObjects as text, so the pick is read back
        // by parsing that id. The two lists must therefore be filled together and in step.
        var picked = StagePicking.Pick(_candidates, position.X, position.Y, 10.0);
        return picked is { } chosen ? _candidateObjects[int.Parse(chosen.Id, CultureInfo.InvariantCulture)] : null;
    }

    /// <summary>Reusable ids: the picked handle is read back through one, but re-making ten thousand a pick is the cost.</summary>
    private void AddCandidate(StageObject target, Godot.Vector2 at, float radiusPx, int priority, double depth)
    {
        // _candidateIds only grows, and entry i always holds the text of i. A pick with as many
        // candidates as an earlier one makes no new strings.
        int index = _candidateObjects.Count;
        if (index == _candidateIds.Count)
            _candidateIds.Add(index.ToString(CultureInfo.InvariantCulture));
        _candidates.Add(new PickCandidate(_candidateIds[index], at.X, at.Y, radiusPx, priority, depth));
        _candidateObjects.Add(target);
    }

    // ---------------------------------------------------------------- frame

    private void RenderFrame(double seconds)
    {
        long clock = Stopwatch.GetTimestamp();
        var options = _host.Options;
        double rate = options.TimeSpeed ?? 1.0;
        // The precedence is the test pin, then the launch option, then wall-clock seconds since
        // the epoch scaled by the time speed.
        UniverseTime = FixedUniverseTime
            ?? options.UniverseTime
            ?? (TimeProvider.System.GetUtcNow() - _epoch).TotalSeconds * rate;
        // With the clock pinned, nothing turns, so the spin estimate for surfaces is told the rate
        // is zero.
        _universeRate = FixedUniverseTime is not null || options.UniverseTime is not null ? 0.0 : rate;
        _motion.NextFrame(seconds);

        // The drift turns the eye before the pose is taken.
        if (Drift.Moving) Rig.Place(Rig.Yaw + Drift.Turn(seconds), Rig.Pitch, Rig.Distance);

        // Positions for this universe time are filled before View.Follow and View.Update, which
        // read them.
        StarSystem.PositionsAt(UniverseTime, _truth);
        // From another galaxy star the camera is not at the focus star, so the pose is
        // measured from where the window actually stands.
        CameraPose pose;
        if (Focus.IsGalaxyStar)
        {
            pose = Rig.Update(seconds, GalaxyLocationOf(Focus.GalaxyStar));
            View.Update(pose.Eye, _truth);
        }
        else pose = View.Follow(Rig, seconds, Focus.Index, _truth);
        // The pose is kept for picking and for galaxy-star projections, which are asked about
        // between frames.
        _pose = pose;
        _framing.Advance(seconds);
        World.Render(new StageFrame(pose, View, UniverseTime,
                FixedAnimationSeconds ?? _animationSeconds, Focus.Index, PixelScale(),
                _galaxyState = GalaxyFrame(pose, seconds)),
            new Vector2((float)_framing.Offset.X, (float)_framing.Offset.Y));
        Project(pose);
        ModelMilliseconds = Stopwatch.GetElapsedTime(clock).TotalMilliseconds;
        // Only a frame whose field was rebuilt writes this value.
        if (_galaxyState.FieldChanged) RebuildMilliseconds = ModelMilliseconds;
        FramesRendered++;
        Rendered?.Invoke();
    }

    /// <summary>How much of the galaxy each of its three scales contributes this frame.</summary>
    private GalaxyState GalaxyFrame(CameraPose pose, double seconds)
    {
        var budget = GalaxyBudget.For(_lookTier ?? Tier);
        // The budget follows the applied tier each frame. The galaxy mesh is only re-budgeted when
        // the budget actually changes.
        if (budget != _galaxyBudget)
        {
            _galaxyBudget = budget;
            World.Galaxy.SetBudget(budget);
        }
        var focus = pose.Focus;
        // The focus is kept as whole lightyears plus a local offset in metres. Dividing the metres
        // by one lightyear folds them in, so 4.7e15 m adds about half a lightyear.
        var sun = focus.GalaxyLy + focus.LocalM / Units.MetersPerLightYear;
        bool changed = Galaxy.Update(sun, budget.Stars);

        double pixelsPerRadian = PixelsPerRadian();
        // How many pixels one sector covers at this distance.
        double sectorRadians = GalaxyLevels.SectorPixels(Rig.Distance, pixelsPerRadian);
        bool reducedMotion = Rig.ReducedMotion;
        _levels.Update(sectorRadians, seconds, reducedMotion);
        _stalks.Update(seconds, reducedMotion);
        // The links are measured at nine sixty-fourths of a sector.
        double linkRadians = sectorRadians * 9.0 / 64.0;

        var home = CoreHighlight.ProvisionalLy;
        double coreRadians = CoreHighlight.HaloPixels(
            new SplitLocation(home, Double3.Zero).OffsetFrom(pose.Eye).Length, pixelsPerRadian);
        double viewHeight = Math.Max(1, Viewport3D.Size.Y);
        // The core glow is full while its halo is under a sixth of the view height and gone above
        // 0.45 of it. On a 1080-pixel view that is full below 180 px and gone above 486 px.
        double fade = 1.0 - Smoothstep.Between(viewHeight / 6.0, 0.45 * viewHeight, coreRadians);

        return new GalaxyState(
            _levels.LocalAlpha,
            _levels.CloudAlpha,
            GalaxyLevels.ImpostorAlpha(sectorRadians),
            GalaxyLevels.LinkAlpha(linkRadians),
            _stalks.Alpha * GalaxyLevels.WebAlpha(linkRadians),
            fade,
            coreRadians / Math.Max(1e-6, PixelScale()),
            changed);
    }

    /// <summary>The graphics tier the player chose.</summary>
    public QualityTier Tier => _host.ThemeOptions.Tier;

    private void ApplyLook(QualityTier tier)
    {
        if (_lookTier == tier) return;
        // _lookTier is set before the plan is applied, because the plan reads it.
        _lookTier = tier;
        ApplyWindowPlan();
        var look = StageQuality.For(tier, StageQuality.RendererOf(RenderingServer.GetCurrentRenderingMethod()));
        Viewport3D.Msaa3D = look.Antialiasing switch
        {
            StageAntialiasing.Msaa2X => Viewport.Msaa.Msaa2X,
            StageAntialiasing.Msaa4X => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled,
        };
        var screenAntialiasing = look.Antialiasing == StageAntialiasing.Fxaa
            ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        if (Viewport3D.ScreenSpaceAA != screenAntialiasing)
            Viewport3D.ScreenSpaceAA = screenAntialiasing;
        // Only the no-upscaler look maps to a scaling mode. Any other upscaler throws here.
        Viewport3D.Scaling3DMode = look.Upscaler switch
        {
            StageUpscaler.Bilinear => Viewport.Scaling3DModeEnum.Bilinear,
            _ => throw new InvalidOperationException($"No 3D scaling mode for {look.Upscaler}."),
        };
        World.Glow = look.Glow;
        Look = look;
    }

    /// <summary>
    /// How many stage pixels cover one viewport pixel: the two axes are sampled on the
    /// same grid, so one number describes both.
    /// </summary>
    private double PixelScale() =>
        Size.Y > 0f ? Viewport3D.Size.Y * Viewport3D.Scaling3DScale / Size.Y : 1.0;

    /// <summary>Snaps the demand onto the one grid the budget reads, then writes it out.</summary>
    private void SetScale(double scale)
    {
        // Only a change of more than 0.001 is written, so a scale that only wobbles in rounding
        // does not touch the viewport each frame.
        float written = (float)StageBudget.OnGrid(scale);
        if (Math.Abs(Viewport3D.Scaling3DScale - written) > 0.001f)
            Viewport3D.Scaling3DScale = written;
    }

    /// <summary>Re-read now and again: a window move between screens changes it.</summary>
    private double RefreshRate(double clock)
    {
        // The first call always reads, since the last read starts at negative infinity. A clock
        // that has gone backwards also forces a read rather than waiting five seconds.
        if (clock - _refreshReadAt >= RefreshReadSeconds || clock < _refreshReadAt)
        {
            _refreshReadAt = clock;
            // An unknown refresh rate can come back negative. It is floored at zero.
            _refreshHz = Math.Max(0f, DisplayServer.ScreenGetRefreshRate(GetWindow().CurrentScreen));
        }
        return _refreshHz;
    }

    /// <summary>Works out where everything is on screen, for picking and the glyph budget.</summary>
    private void Project(CameraPose pose)
    {
        _projections.Clear();
        double pixelsPerRadian = PixelsPerRadian();

        AddProjection(StageObject.Star, View.Relative(-1), StarSystem.StarRadiusM,
            shown: true, pose);
        for (int i = 0; i < StarSystem.Bodies.Count; i++)
            // A body counts as shown where the view gives it at least half visibility.
            AddProjection(new StageObject(i), View.Relative(i), StarSystem.Bodies[i].RadiusM,
                View.Visibility(i, pixelsPerRadian) >= 0.5, pose);

        // A star chosen for the window stands to screen like any other object, so the sheet's
        // row, the breadcrumb and the right-click menu all see the pick land.
        foreach (var star in _selected)
            if (star.IsGalaxyStar)
                AddProjection(star, GalaxyLocationOf(star.GalaxyStar).OffsetFrom(pose.Eye), 0.0,
                    shown: true, pose);

        // Another galaxy star being looked at stands on screen like any other object, so
        // its hover ring and right-click menu land on it.
        if (Focus.IsGalaxyStar && !_selected.Contains(Focus))
            AddProjection(Focus, GalaxyLocationOf(Focus.GalaxyStar).OffsetFrom(pose.Eye), 0.0,
                shown: true, pose);

        // The galactic core, shown at the galaxy level while its halo is still small.
        var home = new SplitLocation(CoreHighlight.ProvisionalLy, Double3.Zero);
        var toCore = home.OffsetFrom(pose.Eye);
        double corePx = CoreHighlight.HaloPixels(toCore.Length, pixelsPerRadian);
        // The core's radius is given in lightyears, and one lightyear in metres turns it into the
        // metres the projection expects.
        AddProjection(StageObject.Core, toCore, CoreHighlight.RadiusLy * Units.MetersPerLightYear,
            shown: Level is StageLevel.Galaxy
                && corePx < 0.25 * Math.Max(1, Viewport3D.Size.Y), pose);
    }

    /// <summary>
    /// Stable across frames for one object, so its motion is tracked from frame to frame:
    /// an object by its index, and a galaxy star by a folded id below them all.
    /// </summary>
    private static int MotionIdOf(StageObject target)
        => target.IsGalaxyStar ? -3 - (int)((target.GalaxyStar ^ (target.GalaxyStar >> 31)) & 0x3FFFFFFF) : target.Index;

    /// <summary>
    /// Vertical pixels per radian for the current viewport height and field of view,
    /// so apparent size is angle rather than distance over size.
    /// </summary>
    public double PixelsPerRadian() => StageWorld.PixelsPerRadian(Viewport3D.Size.Y, World.FieldOfView);

    /// <summary>The ground point under a pointer position, on a plane through the focus.</summary>
    private Double3 PointerPivot(Vector2 position)
    {
        double scale = Size.Y / Math.Max(1, Viewport3D.Size.Y);
        var ray = World.Camera.ProjectRayNormal(position / (float)scale);
        return Rig.PivotAlong(new Double3(ray.X, ray.Y, ray.Z));
    }

    /// <summary>
    /// One projection, with motion fed straight from the same result, so the screen
    /// position and the motion targets agree exactly.
    /// </summary>
    private void AddProjection(StageObject target, Double3 relative, double radius,
        bool shown, CameraPose pose)
    {
        var (at, sizePx, onScreen, depth) = ScreenOf(pose, relative, radius);
        shown &= onScreen;
        _projections.Add(new StageProjection(target, at, sizePx, shown, depth));
        _motion.Track(MotionIdOf(target), at.X, at.Y, shown);
        // Only a shown star or body feeds the spin and surface estimates. Galaxy stars and the
        // core are tracked for motion alone.
        if (!shown || target.IsGalaxyStar || target.IsCore) return;

        if (target.IsStar)
        {
            _motion.Decorate(DecorativeSurface.Star, sizePx);
            return;
        }
        var body = StarSystem.Bodies[target.Index];
        _motion.Spin(sizePx, body.DayHours, _universeRate);
        var look = BodyLooks.For(body.Kind);
        if (look.Shader < 0) _motion.Decorate(DecorativeSurface.GasBands, sizePx);
        else if (look.CloudCover > 0.0) _motion.Decorate(DecorativeSurface.Clouds, sizePx);
    }

    /// <summary>
    /// Where a point stands for an eye at <paramref name="pose"/>, measured from the eye rather
    /// than from the origin: a two-metre moon on a lightyear's orbit is one subtraction away
    /// from rounding to nothing otherwise, even where its offset already holds the difference.
    /// The camera looks from the eye, so the projection is the same either way.
    /// </summary>
    private (Vector2 At, float SizePx, bool Visible, double Depth) ScreenOf(CameraPose pose, Double3 rel, double radius)
    {
        double viewHeight = Math.Max(1, Viewport3D.Size.Y);
        double pixelsPerRadian = PixelsPerRadian();
        // Converts viewport pixels back to this control's pixels. A 540-pixel-tall control over a
        // 1080-pixel viewport gives 0.5, so positions and sizes come out in the same units as the
        // pointer.
        double scale = Size.Y / viewHeight;
        double distance = rel.Length;
        // Godot cannot see behind the camera, so a point there is reported in front.
        bool visible = Double3.Dot(rel, pose.Forward) > 0.0;
        // The projection is linear, so the spacing that makes depth read is applied to
        // the offset here rather than handed to Godot as metres it will clamp.
        var mapped = DistanceMap.Mapped(rel);
        var projection = new Vector3((float)mapped.X, (float)mapped.Y, (float)mapped.Z);
        // A point behind the eye gets the zero vector rather than a position, so callers must
        // check Visible before using At.
        var at = visible ? World.Camera.UnprojectPosition(projection) * (float)scale : Vector2.Zero;
        // Apparent size is the angle the radius subtends at the eye. The distance is floored at
        // the radius, so an eye inside a body reads asin(1), a quarter turn, and a zero radius
        // reads zero pixels. For example, radius 1 at distance 2 gives asin(0.5) ≈ 0.524 rad,
        // which at 1000 pixels per radian and scale 1 is about 524 px.
        float sizePx = (float)(Math.Asin(Math.Min(1.0, radius / Math.Max(distance, Math.Max(radius, 1e-9))))
                         * pixelsPerRadian * scale);
        return (at, sizePx, visible, distance);
    }

    /// <summary>Two views are the same when they share a focus and nearly the same orbit.</summary>
    private sealed class SameView : IEqualityComparer<StageView>
    {
        private const double Tolerance = 1e-6;

        public bool Equals(StageView x, StageView y)
            => x.Focus == y.Focus && x.View.IsNear(y.View, Tolerance);

        /// <summary>
        /// The hash uses only the focus, so two views equal within the tolerance always share a
        /// hash.
        /// </summary>
        public int GetHashCode(StageView obj) => obj.Focus.GetHashCode();
    }
}
