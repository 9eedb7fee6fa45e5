using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using AlteTor.App;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Stage.Probes;
using AlteTor.Universe;
using Godot;

namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// S19's acceptance as one reproducible scene: two stages framing two different systems at once,
/// per-window shader values kept apart, the shared resources reporting they are one, the pop-out's
/// update mode switching, and one of the two at 30 FPS while the other holds 60 on the reference laptop.
/// <para/>
/// The golden pair compares each pane drawn alone with the same pane drawn while the other window
/// draws too; the two solo frames must differ, since they frame different systems.
/// </summary>
public partial class PopOutProbe : ProbeScript
{
    private sealed class Pane(
        string name,
        GalaxyField galaxy,
        PlaceholderSystem system,
        StageResources shared,
        StageFrame frame
    )
    {
        public SubViewportContainer Container { get; private set; } = null!;

        public SubViewport View { get; private set; } = null!;

        public StageWorld World { get; private set; } = null!;

        public MeshInstance3D Control { get; private set; } = null!;

        public MeshInstance3D Rule { get; private set; } = null!;

        /// <summary>
        /// The test squares stay hidden until a test shows them. The control's material is shared by
        /// both panes, so the later Set overwrites the earlier; the rule's squares carry their value as
        /// an instance uniform.
        /// </summary>
        public void AddTo(Node parent, ShaderMaterial control, ShaderMaterial rule)
        {
            Container = new SubViewportContainer
            {
                Name = name,
                Stretch = true,
                Size = new Vector2(GoldenWidth, GoldenHeight),
            };
            View = new SubViewport
            {
                Name = $"{name}Stage",
                OwnWorld3D = true,
                GuiDisableInput = true,
                TransparentBg = false,
                Msaa3D = Viewport.Msaa.Msaa2X,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            };
            Container.AddChild(View);

            World = new StageWorld { OrbitColor = GamePalette.Accent };
            World.Build(galaxy, system, shared);
            View.AddChild(World);

            Control = Square(control);
            Rule = Square(rule);
            View.AddChild(Control);
            View.AddChild(Rule);

            parent.AddChild(Container);
        }

        public void Show(SubViewport.UpdateMode mode) => View.RenderTargetUpdateMode = mode;

        public void Render()
        {
            var current = frame;
            // PixelScale follows the viewport's current 3D scale, so a Render after Resize uses
            // the new scale.
            current = current with { PixelScale = View.Scaling3DScale };
            World.Render(current, Vector2.Zero);
        }

        /// <summary>At the named resolution and at the top scale.</summary>
        public void Resize(Vector2I size)
        {
            Container.Size = size;
            // The scale never drops below 0.5 and is then put through OnGrid before the viewport
            // uses it.
            var scale = Math.Max(0.5, StageBudget.TopScale(QualityTier.Medium, size.X, size.Y));
            View.Scaling3DScale = (float)StageBudget.OnGrid(scale);
        }

        /// <summary>
        /// A full-screen quad with the given material, hidden until a test shows it; its bounds cover
        /// everything so it is never culled.
        /// </summary>
        private static MeshInstance3D Square(ShaderMaterial material) => new()
        {
            Mesh = new QuadMesh { Size = new Vector2(2, 2) },
            MaterialOverride = material,
            CustomAabb = Everywhere,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };

        /// <summary>
        /// The box starts at −1e7 on each axis with size 2e7, so it spans ±1e7.
        /// </summary>
        private static readonly Aabb Everywhere = new(new Vector3(-1e7f, -1e7f, -1e7f), new Vector3(2e7f, 2e7f, 2e7f));
    }

    public override string ProbeName => "s19";

    /// <summary>The pop-out's window size in the timed run.</summary>
    private static readonly Vector2I PopOutSize = new(960, 540);

    /// <summary>Where each pane's test square marks its value: left for the main pane, right for the pop-out.</summary>
    private static readonly Vector2 Left = new(-0.5f, 0);

    private static readonly Vector2 Right = new(0.5f, 0);

    /// <summary>Shared by both worlds.</summary>
    private readonly StageResources _shared = new();

    private readonly Dictionary<string, byte[]> _frames = [];

    private readonly Dictionary<string, string> _canvas = [];

    /// <summary>Frame times of the timed run, in milliseconds.</summary>
    private readonly List<double> _frameMs = [];

    private readonly List<double> _mainGpuMs = [];

    private readonly List<double> _popOutGpuMs = [];

    private Pane _main = null!;

    private Pane _popOut = null!;

    private Window _window = null!;

    private ColorRect _canvasMark = null!;

    private ShaderMaterial _control = null!;

    private ShaderMaterial _rule = null!;

    private FrameDifference _goldenMain;

    private FrameDifference _goldenPopOut;

    private FrameDifference _apart;

    /// <summary>
    /// Each stays null until its test step records a centre, or if no pixel changed.
    /// </summary>
    private (double X, double Y)? _controlMain;

    private (double X, double Y)? _controlPopOut;

    private (double X, double Y)? _ruleMain;

    private (double X, double Y)? _rulePopOut;

    private (int Ribbons, int Impostors, bool Shared) _sharing;

    private double _timedStart;

    private double _timedSeconds;

    private int _timedFrames;

    private long _timedDrawn;

    /// <summary>
    /// These counters only change during the measured run.
    /// </summary>
    private int _popOutRequests;

    private int _popOutDrawn;

    private int _popOutMissed;

    private bool _popOutPending;

    private int _driveFrames;

    private TimeSpan? _mainStart;

    private double? _mainThreadMs;

    protected override void Build()
    {
        /// The pop-out is a real window of its own rather than one embedded in the main viewport.
        GetViewport().GuiEmbedSubwindows = false;

        var cache = new SectorCache(DensityTable.LoadV1(), 96);
        var galaxy = new GalaxyField(cache);
        var home = PlaceholderSystem.Create(CoreHighlight.HomeStar(cache));
        // Stars are loaded around the home star at the Medium star budget, and the far system is
        // chosen from these.
        galaxy.Update(home.StarPosition, GalaxyBudget.For(QualityTier.Medium).Stars);
        /// The most distant of those stars, so the pop-out frames a system far from the main one.
        var elsewhere = galaxy.Stars.MaxBy(star => (GalaxyField.PositionOf(in star) - home.StarPosition).Length);
        var popOut = PlaceholderSystem.Create(elsewhere);

        _control = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/probes/window_value.gdshader") };
        _rule = new ShaderMaterial { Shader = _control.Shader };
        // This is a separate material with the same shader and from_instance set. The rule squares
        // get their value from the per-instance parameter rather than from the material.
        _rule.SetShaderParameter("from_instance", true);
        // This is the index of the first gas giant in the pop-out's system; the pop-out frames
        // that body.
        var gasGiant = Array.FindIndex(popOut.Bodies.ToArray(), body => body.Kind == BodyKind.GasGiant);

        _main = new(
            "Main",
            galaxy,
            home,
            _shared,
            Frame(home, home.HomeBody, yaw: 1.2, pitch: 0.22, radii: 4.2)
        );
        _main.AddTo(this, _control, _rule);

        _window = new Window
        {
            Name = "PopOut",
            Title = AppIdentity.WindowTitle(BuildChannel.Development),
            Size = new Vector2I(GoldenWidth, GoldenHeight),
            Unresizable = true,
            Visible = false,
        };
        AddChild(_window);
        _popOut = new(
            "PopOut",
            galaxy,
            popOut,
            _shared,
            Frame(popOut, gasGiant, yaw: -0.6, pitch: -0.12, radii: 3.0)
        );
        _popOut.AddTo(_window, _control, _rule);

        _canvasMark = new()
        {
            Name = "CanvasMark",
            Position = new Vector2(592, 16),
            Size = new Vector2(32, 32),
            Color = ProbeColors.Red.ToGodot(),
            Visible = false,
        };
        _window.AddChild(_canvasMark);

        _sharing = Sharing();
        Report.Set("goldenSize", $"{GoldenWidth}x{GoldenHeight}");
        Report.Set("mainSystem", home.Code);
        Report.Set("popOutSystem", popOut.Code);

        QueueGolden();
        QueueRule();
        QueueCanvas();
        QueueTimed();
    }

    protected override void Conclude()
    {
        Report.Criterion(
            "shared meshes and materials: both worlds draw their orbits and impostors with the same resources",
            _sharing.Shared ? ProbeOutcome.Measured : ProbeOutcome.Outside,
            string.Create(CultureInfo.InvariantCulture, $"{_sharing.Ribbons} orbit ribbons and {_sharing.Impostors} impostors in two worlds")
        );

        /// Each frame matches its own solo frame, and the two solo frames differ.
        var goldenMatches = _goldenMain.Matches(GoldenShare) && _goldenPopOut.Matches(GoldenShare);
        // The frames count as separated only if both panes match their solo frames within
        // GoldenShare and the two solo frames fail to match even at a 0.2 share.
        var separated = goldenMatches && !_apart.Matches(0.2);
        Report.Criterion(
            "golden: two windows frame different systems at different origins, each matching its frame alone",
            separated ? ProbeOutcome.Measured : ProbeOutcome.Outside,
            string.Create(
                CultureInfo.InvariantCulture,
                $"main {Describe(_goldenMain)}, pop-out {Describe(_goldenPopOut)}; the two frames differ in {_apart.Share:P0} of their pixels"
            )
        );

        // Only the main pane's control square decides this: it lands right of x = 320 only if the
        // value set last (Right) reached both windows.
        var controlLastWins = _controlMain is { X: > GoldenWidth / 2.0 };
        var ruleSeparates = _ruleMain is { X: < GoldenWidth / 2.0 } && _rulePopOut is { X: > GoldenWidth / 2.0 };
        Report.Criterion(
            "per-window values: on a shared material the last window's value wins (control); as instance uniforms each window keeps its own",
            controlLastWins && ruleSeparates ? ProbeOutcome.Measured : ProbeOutcome.Outside,
            $"control: main at {Where(_controlMain)}, pop-out at {Where(_controlPopOut)}; instance uniforms: main at {Where(_ruleMain)}, pop-out at {Where(_rulePopOut)}"
        );

        Report.Criterion(
            "the pop-out's canvas through RenderingServer.ViewportSetUpdateMode on its window viewport",
            ProbeOutcome.Measured,
            string.Join(", ", _canvas.Select(entry => $"{entry.Key}: {entry.Value}"))
        );

        // The floor keeps the rates finite if the timed run never started.
        var seconds = Math.Max(1e-6, _timedSeconds);
        var mainThreadMs = _mainThreadMs is { } threadMs
            ? threadMs.ToString("0.00 ms", CultureInfo.InvariantCulture)
            : "not measured";
        Report.Criterion(
            "main window at 60 FPS and one pop-out stage at 30 FPS, Medium tier (the reference laptop's numbers count)",
            ProbeOutcome.External,
            string.Create(
                CultureInfo.InvariantCulture,
                $"windows drew {_timedDrawn / seconds:0.0} FPS over {_timedFrames / seconds:0.0} loop iterations per second "
                    + $"(frame p50 {Percentile(_frameMs, 0.50):0.0} ms, p95 {Percentile(_frameMs, 0.95):0.0} ms, "
                    + $"max {(_frameMs.Count > 0 ? _frameMs.Max() : 0):0.0} ms); pop-out stage drew {_popOutDrawn / seconds:0.0} FPS "
                    + $"of {_popOutRequests / seconds:0.0} requested ({_popOutMissed} requests not drawn); "
                    + $"main thread {mainThreadMs} of CPU per frame; stage GPU main {Average(_mainGpuMs):0.00} ms, pop-out {Average(_popOutGpuMs):0.00} ms; "
                    + $"vsync main {DisplayServer.WindowGetVsyncMode()}, pop-out {DisplayServer.WindowGetVsyncMode(_window.GetWindowId())}"
            )
        );
    }

    /// <summary>
    /// Each pane drawn alone, then both drawn together; each together frame is compared with its
    /// solo frame, and the two solo frames with each other.
    /// </summary>
    private void QueueGolden()
    {
        Then(() =>
        {
            _main.Show(SubViewport.UpdateMode.Always);
            _main.Render();
        }, () => Keep("solo-main", _main), 4);
        Then(() =>
        {
            // The main pane is stopped so the pop-out's solo frame is drawn without it.
            _main.Show(SubViewport.UpdateMode.Disabled);
            // The pop-out is placed 672 px right of the main window, which is the 640 px golden
            // width plus a 32 px gap.
            _window.Position = DisplayServer.WindowGetPosition() + new Vector2I(672, 0);
            _window.Visible = true;
            _popOut.Show(SubViewport.UpdateMode.Always);
            _popOut.Render();
        }, () => Keep("solo-popout", _popOut), 12);
        Then(() =>
        {
            _main.Show(SubViewport.UpdateMode.Always);
            _main.Render();
            _popOut.Render();
        }, () =>
        {
            Keep("both-main", _main);
            Keep("both-popout", _popOut);
            _goldenMain = FrameDifference.Of(_frames["both-main"], _frames["solo-main"], Tolerance);
            _goldenPopOut = FrameDifference.Of(_frames["both-popout"], _frames["solo-popout"], Tolerance);
            _apart = FrameDifference.Of(_frames["solo-main"], _frames["solo-popout"], Tolerance);
            Save(GetViewport().GetTexture().GetImage(), "window-main");
            Save(_window.GetTexture().GetImage(), "window-popout");
            foreach (var (pair, difference) in new[] { ("main", _goldenMain), ("popout", _goldenPopOut), ("main-vs-popout", _apart) })
            {
                Report.Rows("golden").Add(new JsonObject
                {
                    ["pair"] = pair,
                    ["pixels"] = difference.Pixels,
                    ["share"] = difference.Share,
                    ["largestChannel"] = difference.LargestChannel,
                });
            }
        }, 4);
    }

    /// <summary>
    /// With the worlds hidden, the control squares get their value through the shared material and the
    /// rule squares through instance uniforms; where each pane's frame changes shows which value it drew.
    /// </summary>
    private void QueueRule()
    {
        Then(() =>
        {
            // The worlds are hidden so that later frames differ from the base only where a test
            // square is drawn.
            _main.World.Visible = false;
            _popOut.World.Visible = false;
        }, () =>
        {
            Keep("base-main", _main, save: false);
            Keep("base-popout", _popOut, save: false);
        }, 3);
        Then(() =>
        {
            _main.Control.Visible = true;
            _popOut.Control.Visible = true;
            _control.SetShaderParameter("at_material", Left);
            // The shared material is set twice in a row, so the second value overwrites the first
            // and both panes draw the right-hand mark. The check then expects the main pane's
            // square on the right: that is the control result.
            _control.SetShaderParameter("at_material", Right);
        }, () =>
        {
            _controlMain = Changed("main", _main);
            _controlPopOut = Changed("popout", _popOut);
        }, 3);
        Then(() =>
        {
            // The control squares are hidden first, so any change in this step comes from the rule
            // squares alone.
            _main.Control.Visible = false;
            _popOut.Control.Visible = false;
            _main.Rule.Visible = true;
            _popOut.Rule.Visible = true;
            // Instance uniforms belong to each MeshInstance3D, not to the shared material, so each
            // pane keeps its own side.
            _main.Rule.SetInstanceShaderParameter("at_instance", Left);
            _popOut.Rule.SetInstanceShaderParameter("at_instance", Right);
        }, () =>
        {
            _ruleMain = Changed("main", _main);
            _rulePopOut = Changed("popout", _popOut);
        }, 3);
        Then(() =>
        {
            _main.Rule.Visible = false;
            _popOut.Rule.Visible = false;
            _main.World.Visible = true;
            _popOut.World.Visible = true;
        }, null, 0);
    }

    /// <summary>
    /// This returns the centre of the pixels that differ from the pane's base frame. Where reports
    /// a null result as "nowhere".
    /// </summary>
    private (double X, double Y)? Changed(string pane, Pane target) =>
        FrameDifference.ChangedCentre(Capture(target.View), _frames["base-" + pane], GoldenWidth, GoldenHeight);

    /// <summary>
    /// Paints a square on the pop-out's canvas in a new colour at each step, switching the window
    /// viewport's update mode between steps, and records the colour the window's texture shows.
    /// </summary>
    private void QueueCanvas()
    {
        // This is the window's own viewport, not the pane's SubViewport, so the update-mode steps
        // act on the canvas holding the mark.
        var rid = _window.GetViewportRid();
        void Mark(Rgb colour) => _canvasMark.Color = colour.ToGodot();
        string Pixel()
        {
            // The mark spans x 592 to 624 and y 16 to 48, so (608, 32) is its centre.
            var p = _window.GetTexture().GetImage().GetPixel(608, 32);
            // Thresholds of 0.7 and 0.3 name the four mark colours. Any other pixel is reported as
            // its hex colour without alpha.
            return p.R > 0.7f && p.G < 0.3f && p.B < 0.3f ? "red"
                : p.G > 0.7f && p.R < 0.3f && p.B < 0.3f ? "green"
                : p.B > 0.7f && p.R < 0.3f && p.G < 0.3f ? "blue"
                : p.R > 0.7f && p.G > 0.7f && p.B < 0.3f ? "yellow"
                : p.ToHtml(false);
        }

        Then(() =>
        {
            _canvasMark.Visible = true;
            Mark(ProbeColors.Red);
        }, () => _canvas["drawn (red)"] = Pixel(), 3);
        Then(() =>
        {
            RenderingServer.ViewportSetUpdateMode(rid, RenderingServer.ViewportUpdateMode.Disabled);
            Mark(ProbeColors.Green);
        }, () => _canvas["disabled, then green"] = Pixel(), 4);
        Then(() =>
        {
            // Blue is painted before Once is set, so the single update can include it. The
            // following yellow step shows whether the window draws again after that update.
            Mark(ProbeColors.Blue);
            RenderingServer.ViewportSetUpdateMode(rid, RenderingServer.ViewportUpdateMode.Once);
        }, () => _canvas["once, blue"] = Pixel(), 4);
        Then(() => Mark(ProbeColors.Yellow), () => _canvas["after once, yellow"] = Pixel(), 4);
        // This returns the window viewport to WhenVisible so later steps draw normally.
        Then(() => RenderingServer.ViewportSetUpdateMode(rid, RenderingServer.ViewportUpdateMode.WhenVisible),
            () =>
            {
                _canvas["when visible again"] = Pixel();
                _canvasMark.Visible = false;
            }, 4);
    }

    /// <summary>
    /// The pop-out renders at 30 FPS while the main window holds 60.
    /// <para/>
    /// The cadence is driven, not assumed: the pop-out's stage is asked for one frame every second
    /// main frame, and a request still pending when the next one is made counts as not drawn.
    /// </summary>
    private void QueueTimed()
    {
        Then(() =>
        {
            /// The main stage at the main window's size, the pop-out at its named size, both measuring GPU time.
            var size = (Vector2I)GetViewport().GetVisibleRect().Size;
            _main.Resize(size);
            _window.Size = PopOutSize;
            _popOut.Resize(PopOutSize);
            // GPU times are measured only on viewports switched on here; otherwise the readings in
            // Drive have nothing to report.
            RenderingServer.ViewportSetMeasureRenderTime(_main.View.GetViewportRid(), true);
            RenderingServer.ViewportSetMeasureRenderTime(_popOut.View.GetViewportRid(), true);
            _main.Render();
            _popOut.Render();
            Report.Set("timedMainSize", $"{size.X}x{size.Y}");
            Report.Set("timedPopOutSize", $"{PopOutSize.X}x{PopOutSize.Y}");
        }, null, 10);
        // Unmeasured driving first settles the pop-out cadence before timing starts.
        Soak(_ => Drive(measure: false));

        Then(
            () =>
            {
                _timedStart = Now();
                // A request left pending from the soak is dropped here, so it is counted neither
                // drawn nor missed.
                _popOutPending = false;
                // The engine's drawn-frame counter is read at start and end, and the difference is
                // the frames drawn during the run.
                _timedDrawn = Engine.GetFramesDrawn();
                _mainStart = ThreadCpu.Now();
                EveryFrame = delta =>
                {
                    // Delta is in seconds, so it is multiplied by 1000 to record milliseconds.
                    _frameMs.Add(delta * 1000.0);
                    Drive(measure: true);
                };
            },
            () => Now() - _timedStart >= TimedSeconds,
            () =>
            {
                EveryFrame = null;
                _timedSeconds = Now() - _timedStart;
                _timedDrawn = Engine.GetFramesDrawn() - _timedDrawn;
                // This is average main-thread CPU per measured frame. It stays null if either CPU
                // reading is missing or no frame was timed.
                _mainThreadMs = ThreadCpu.Now() is { } end && _mainStart is { } start && _timedFrames > 0
                    ? (end - start).TotalMilliseconds / _timedFrames
                    : null;
            }
        );
    }

    private void Drive(bool measure)
    {
        var rid = _popOut.View.GetViewportRid();

        /// A Once request falls back to Disabled once the stage has drawn it.
        if (_popOutPending && RenderingServer.ViewportGetUpdateMode(rid) == RenderingServer.ViewportUpdateMode.Disabled)
        {
            _popOutPending = false;
            // The drawn count only grows in the measured run. A request drawn during the soak
            // clears the pending flag without counting.
            _popOutDrawn += measure ? 1 : 0;
        }

        _driveFrames++;
        if (measure)
        {
            _timedFrames++;
            _mainGpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(_main.View.GetViewportRid()));
        }

        // A new Once request goes out only on every second call, which is 30 requests per second
        // at 60 FPS. The counter keeps its parity across the soak and the timed run.
        if (_driveFrames % 2 != 0)
        {
            return;
        }

        if (measure)
        {
            // If a request is still pending when the next one is made, the earlier one was never
            // drawn and counts as missed.
            _popOutMissed += _popOutPending ? 1 : 0;
            _popOutRequests++;
            _popOutGpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid));
        }

        _popOutPending = true;
        // Setting Once leaves the stage to draw a single frame. The next Drive call sees the mode
        // back at Disabled and counts that frame as drawn.
        _popOut.View.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
    }

    /// <summary>Ribbons and impostors in each world's tree, and whether every record shares its mesh.</summary>
    private (int Ribbons, int Impostors, bool Shared) Sharing()
    {
        int ribbons = 0, impostors = 0;
        var shared = true;
        foreach (var pane in new[] { _main, _popOut })
        {
            foreach (var mesh in pane.World.GetChildren(false).OfType<MeshInstance3D>())
            {
                // Meshes are sorted by name: an Orbit prefix marks a ribbon, and every other
                // MeshInstance3D child counts as an impostor. Equality here compares the resource
                // references.
                if (mesh.Name.ToString().StartsWith("Orbit", StringComparison.Ordinal))
                {
                    ribbons++;
                    shared &= mesh.Mesh == _shared.OrbitStrip && mesh.MaterialOverride == _shared.OrbitMaterial;
                }
                else
                {
                    impostors++;
                    shared &= mesh.Mesh == _shared.ImpostorQuad;
                }
            }
        }
        // An empty tree would leave shared at true. Requiring both counts to be above zero stops a
        // world with nothing in it from passing.
        return (ribbons, impostors, shared && ribbons > 0 && impostors > 0);
    }

    private static StageFrame Frame(
        PlaceholderSystem system,
        int body,
        double yaw,
        double pitch,
        double radii
    )
    {
        var radius = system.Bodies[body].RadiusM;
        // The distance is a multiple of the body's radius. For example, radii 4.2 gives 4.2 ×
        // RadiusM.
        var rig = new OrbitRig(yaw, pitch, radius * radii, radius) { ReducedMotion = true };
        var view = system.View();
        var positions = new Double3[system.Bodies.Count];
        // Bodies are placed at a fixed universe time, so every run frames the same scene.
        system.PositionsAt(UniverseTime, positions);
        var focus = view.Follow(rig, 0, body, positions);
        return new(focus, view, UniverseTime, 0, body);
    }

    private void Keep(string name, Pane pane, bool save = true)
    {
        var frame = ProbeScript.CaptureImage(pane.View);
        // Raw bytes are kept because the frame comparisons work on pixel data, not on images.
        _frames[name] = frame.GetData();
        if (save)
        {
            Save(frame, name);
        }
    }

    /// <summary>
    /// The renderer name in the file name keeps runs on different renderers from overwriting each
    /// other.
    /// </summary>
    private void Save(Image image, string name) => image.SavePng(FilePath($"s19-{name}-{Report.Renderer}.png"));

    private static byte[] Capture(SubViewport view) => ProbeScript.CaptureImage(view).GetData();

    private static string Describe(FrameDifference difference) =>
        string.Create(CultureInfo.InvariantCulture, $"{difference.Pixels} px beyond ±{Tolerance} (largest {difference.LargestChannel})");

    /// <summary>
    /// Points with x below 320, half of the 640 px golden width, count as left.
    /// </summary>
    private static string Where((double X, double Y)? centre) =>
        centre is { } point ? (point.X < GoldenWidth / 2.0 ? "left" : "right") : "nowhere";

    private const int GoldenWidth = 640, GoldenHeight = 360;

    /// <summary>
    /// This is the per-channel difference a pixel may show before it counts as changed.
    /// </summary>
    private const int Tolerance = 2;

    /// <summary>Share of pixels a frame may differ from its solo capture and still match.</summary>
    private const double GoldenShare = 0.001;

    private const double TimedSeconds = 10;

    private const double UniverseTime = 1e7;
}
