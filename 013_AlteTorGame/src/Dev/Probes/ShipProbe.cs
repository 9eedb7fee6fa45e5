/*
 * Builds an offscreen viewport with its own 3D world, renders a thousand ships and a shader-driven
 * particle ring in it, and turns captures and timings into report criteria. The ships come from
 * ShipBatcher, which packs them into forty module multimeshes plus one point multimesh. Build
 * creates the scene, then queues three phases in order: correctness captures, the belt culling
 * check, and the timed runs. The phases share the simulated time _t, the frame counter _frame and
 * the empty-frame capture, so each phase starts from the state the previous one left. Send is the
 * only code that writes the batcher's buffers into the multimeshes, and Conclude reads what every
 * phase recorded.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AlteTor.Game.Stage;
using AlteTor.Stage;
using AlteTor.Stage.Probes;
using AlteTor.Universe;
using Godot;
using Environment = Godot.Environment;

namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// Gate A probe: a thousand ships assembled from forty module meshes plus cheap points, and a belt of particles moved in its
/// shader, drawn in an offscreen 1366x768 viewport at the Medium tier's 3D scale.
///
/// It checks that the assembled ships are drawn within fixed capacities and move, that the belt disappears without a custom
/// AABB and shows with one, and reports the main-thread and GPU cost of the ships (the frame with them minus the frame
/// without) for manual review against the reference laptop's numbers.
/// </summary>
public partial class ShipProbe : ProbeScript
{
    public override string ProbeName => "s18a";

    private const int Width = 1366;
    private const int Height = 768;
    private const int AssembledShips = 1000;
    /// <summary>
    /// Ships are re-sorted only on every fifteenth frame in the soak and timed phases, while
    /// positions are refilled and uploaded on every frame.
    /// </summary>
    private const int ResortEvery = 15;
    private const double TimedSeconds = 10;
    private const double BaselineSeconds = 5;
    private const int BeltParticles = 3000;
    private const float BeltRadius = 1500; // from the belt's own center
    /// <summary>
    /// World positions are kept in doubles; the eye sits 3000 units above and 9000 behind the
    /// station.
    /// </summary>
    private static readonly Double3 Station = new Double3(149.597870700e9, 0, 0);
    private static readonly Double3 Eye = Station + new Double3(0, 3000, 9000);
    private static readonly Vector3 BeltCenter = new Vector3(0, -400, -1200);
    /// <summary>
    /// The box spans -1e7 to 1e7 on every axis, because the corner is -1e7 and the size is 2e7.
    /// </summary>
    private static readonly Aabb Everywhere = new Aabb(new Vector3(-1e7f, -1e7f, -1e7f), new Vector3(2e7f, 2e7f, 2e7f));

    private SubViewport _view = null!;
    private Camera3D _camera = null!;
    private SyntheticFleet _fleet = null!;
    private ShipBatcher _batcher = null!;
    private MultiMesh[] _modules = [];
    private MultiMesh _points = null!;
    private Node3D _ships = null!;
    private MultiMeshInstance3D _belt = null!;
    /// <summary>
    /// The empty frame is captured in the correctness phase and captured again in the belt phase
    /// under the camera that phase uses.
    /// </summary>
    private byte[] _empty = [];
    private byte[] _firstFrame = [];
    private double _shipsShare, _movedShare;
    private int _droppedMost;
    /// <summary>
    /// The value -1 means not measured, and Conclude then fails rule 1, since it requires exactly 0
    /// without the AABB and more than 0 with it.
    /// </summary>
    private int _beltWithout = -1, _beltWith = -1;
    private double _t;
    private int _frame;
    private double _phaseStart;
    private readonly List<double> _fillMs = [], _uploadMs = [], _oursMs = [], _shipsGpuMs = [], _baselineGpuMs = [];
    private readonly List<double> _shipsEngineMs = [], _baselineEngineMs = [];
    private readonly List<long> _uploadBytes = [];
    private double _timedSeconds;
    private int _timedFrames;
    /// <summary>
    /// These stay null until their phase's look step runs, and a null makes the difference in
    /// Conclude print "not measured".
    /// </summary>
    private double? _shipsMainMs, _baselineMainMs;
    private TimeSpan? _mainStart;
    private long _primitives;

    protected override void Build()
    {
        // The 3D scale is floored at 0.5 and rounded to the nearest 0.05, so a tier scale of 0.77
        // gives 15.4, then 15, then 0.75.
        var scale = Math.Max(0.5, StageBudget.TopScale(QualityTier.Medium, Width, Height));
        _view = new SubViewport { Name = "ProbeView", Size = new Vector2I(Width, Height), OwnWorld3D = true, TransparentBg = false, Msaa3D = Viewport.Msaa.Msaa2X, Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear, Scaling3DScale = (float)Math.Round(scale * 20) / 20, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_view);

        _view.AddChild(new WorldEnvironment { Environment = new Environment { BackgroundMode = Environment.BGMode.Color, BackgroundColor = StageColors.ToGodot(ProbeColors.Sky), AmbientLightSource = Environment.AmbientSource.Color, AmbientLightColor = StageColors.ToGodot(ProbeColors.ShipAmbient), ReflectedLightSource = Environment.ReflectionSource.Disabled, TonemapMode = Environment.ToneMapper.Linear } });
        var sun = new DirectionalLight3D { LightEnergy = 1.2f, ShadowEnabled = false };
        _view.AddChild(sun);
        sun.RotationDegrees = new Vector3(-35, 40, 0);
        _camera = new Camera3D { Fov = 50, Near = 1, Far = 1e6f, Current = true };
        _view.AddChild(_camera);

        _fleet = SyntheticFleet.Create(Station, BeltParticles);
        _batcher = new ShipBatcher(_fleet.Traffic, _fleet.Designs, SyntheticFleet.MeshCount, AssembledShips);

        _ships = new Node3D { Name = "Ships", Visible = false };
        _view.AddChild(_ships);
        var hull = new StandardMaterial3D { AlbedoColor = StageColors.ToGodot(ProbeColors.Hull), Roughness = 0.55f, Metallic = 0.35f };
        _modules = new MultiMesh[40];
        for (var i = 0; i < _modules.Length; i++)
        {
            // Each module multimesh is sized once to the batcher's fixed capacity for that mesh,
            // and its visible count starts at 0, so nothing draws until Send sets the count.
            _modules[i] = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = ModuleMesh(i), InstanceCount = _batcher.Modules.Capacity(i), VisibleInstanceCount = 0 };
            _ships.AddChild(Instances($"Module {i}", _modules[i], hull));
        }
        _points = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = new QuadMesh { Size = Vector2.One }, InstanceCount = _batcher.Points.Capacity(0), VisibleInstanceCount = 0 };
        _ships.AddChild(Instances("Points", _points, new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled, BillboardKeepScale = true, AlbedoColor = StageColors.ToGodot(ProbeColors.ShipPoint) }));

        _belt = Belt();
        _view.AddChild(_belt);

        Report.Set("viewport", $"{Width}x{Height}");
        Report.Set("scale3d", _view.Scaling3DScale);
        Report.Set("ships", _fleet.Traffic.Count);
        Report.Set("assembledShips", AssembledShips);
        Report.Set("moduleMeshes", 40);
        // This reports the total instance capacity summed over all forty module meshes.
        Report.Set("moduleCapacity", Enumerable.Range(0, _modules.Length).Sum(_batcher.Modules.Capacity));

        QueueCorrectness();
        QueueBelt();
        QueueTimed();
    }

    /// <summary>
    /// The ships drawn and moving: the frame with them differenced against an empty one, and against itself after twenty
    /// re-sorts a simulated minute later.
    /// </summary>
    private void QueueCorrectness()
    {
        Then(() =>
        {
            // The camera stays at the origin, which stands for Eye, and faces the station. The
            // direction is computed and normalised in doubles before the cast to float, since the
            // raw coordinates are around 1.5e11 and would lose precision as floats.
            _camera.Transform = Transform3D.Identity.LookingAt(ToVector((Station - Eye).Normalized * 100), Vector3.Up);
            _ships.Visible = false;
            _belt.Visible = false;
        }, () => { _empty = Capture(); }, frames: 3);

        // This resets time to 0, sorts, then fills and uploads, so the captured frame shows the
        // ships at the start of the run.
        Then(() => { _ships.Visible = true; _t = 0; _batcher.Resort(Eye, _t); Upload(); },
            () =>
            {
                var image = CaptureImage(_view);
                image.SavePng(FilePath($"s18a-ships-{Report.Renderer}.png"));
                _firstFrame = image.GetData();
                // Share is the fraction of pixels that differ from the empty frame by more than
                // the tolerance; Conclude needs above 0.5% here.
                _shipsShare = FrameDifference.Of(_firstFrame, _empty, tolerance: 24).Share;
                _primitives = (long)Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame);
            }, frames: 3);
        // There are twenty frames, each advancing _t by 3, for 60 simulated units in all, and each
        // frame re-sorts, fills and uploads. The worst drop count across those frames is kept.
        Then(() => { _frame = 0; EveryFrame = _ =>
        {
            _frame++;
            _t += 3;
            _batcher.Resort(Eye, _t);
            Upload();
            _droppedMost = Math.Max(_droppedMost, _batcher.Modules.Dropped);
        }; }, until: () => _frame >= 20, look: () => { EveryFrame = null; _movedShare = FrameDifference.Of(Capture(), _firstFrame, tolerance: 24).Share; });
    }

    /// <summary>
    /// Runs with the ships hidden and the camera at the identity transform, looking down -Z toward
    /// the belt center at z = -1200.
    /// </summary>
    private void QueueBelt()
    {
        // Rule 1: the shader displaces the particles past the mesh's own bound, so without a custom AABB the engine culls
        // them; with one covering the motion they show.
        Then(() => { _ships.Visible = false; _camera.Transform = Transform3D.Identity; _belt.CustomAabb = default; _belt.Visible = true; },
            () => { _beltWithout = FrameDifference.Of(Capture(), _empty, tolerance: 64).Pixels; },
            frames: 3);
        // The empty frame is captured again under the identity camera before the with-AABB capture
        // is compared against it.
        Then(() => { _belt.Visible = false; }, () => { _empty = Capture(); }, frames: 3);
        // The box reaches 1550 horizontally and 60 vertically either way, which covers the ring's
        // radius of 1500 plus up to 30 of jitter, and the height jitter of up to 20.
        Then(() => { _belt.CustomAabb = new Aabb(BeltCenter - new Vector3(1550, 60, 1550), new Vector3(3100, 120, 3100)); _belt.Visible = true; },
            () =>
            {
                var image = CaptureImage(_view);
                image.SavePng(FilePath($"s18a-belt-{Report.Renderer}.png"));
                _beltWith = FrameDifference.Of(image.GetData(), _empty, tolerance: 64).Pixels;
            },
            frames: 3);
    }

    private void QueueTimed()
    {
        // Ships alone, belt hidden, the camera where the correctness frames were taken. The numbers are reported for manual
        // review against the reference laptop's; they are not extrapolated from this machine.
        Then(() => { _belt.Visible = false; _ships.Visible = true; _camera.Transform = Transform3D.Identity.LookingAt(ToVector((Station - Eye).Normalized * 100), Vector3.Up); RenderingServer.ViewportSetMeasureRenderTime(_view.GetViewportRid(), true); for (var i = 0; i < 300; i++) _batcher.Fill(Eye, _t + i); }, null, frames: 5);
        // The soak step advances _t by real delta, re-sorts every fifteenth frame and uploads
        // every frame.
        Soak(delta => { _t += delta; _frame++; if (_frame % ResortEvery == 0) _batcher.Resort(Eye, _t); Upload(); });
        Then(() =>
        {
            _frame = 0;
            _timedFrames = 0;
            // The phase is bounded by the wall clock through Now(), not by a frame count; the
            // main-thread CPU time is sampled here as its starting point.
            _phaseStart = Now();
            var mainStart = ThreadCpu.Now();
            EveryFrame = delta =>
            {
                _frame++;
                _timedFrames++;
                _t += delta;
                // Fill is timed on its own, and on re-sort frames it also includes the re-sort, so
                // one frame in fifteen is heavier. Upload time covers only Send.
                var work = System.Diagnostics.Stopwatch.StartNew();
                if (_frame % ResortEvery == 0) _batcher.Resort(Eye, _t);
                _batcher.Fill(Eye, _t);
                var fill = work.Elapsed.TotalMilliseconds;
                // Allocated bytes are measured around Send alone, giving the allocation per upload
                // that Conclude averages.
                var before = GC.GetAllocatedBytesForCurrentThread();
                work.Restart();
                Send();
                var upload = work.Elapsed.TotalMilliseconds;
                _uploadMs.Add(upload);
                _uploadBytes.Add(GC.GetAllocatedBytesForCurrentThread() - before);
                _fillMs.Add(fill);
                _oursMs.Add(fill + upload);
                _shipsGpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(_view.GetViewportRid()));
                _shipsEngineMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(_view.GetViewportRid()));
            };
            _mainStart = mainStart;
        }, until: () => Now() - _phaseStart >= TimedSeconds,
            look: () =>
            {
                EveryFrame = null;
                _timedSeconds = Now() - _phaseStart;
                // Main-thread milliseconds per frame are the thread's CPU time since mainStart
                // divided by the frames counted.
                _shipsMainMs = MainThreadMs(_mainStart, _timedFrames);
            });

        // This local counter is captured by the closures below; the baseline records only engine
        // timings with the ships hidden, which gives the without-ships frame to subtract.
        var baselineFrames = 0;
        Then(() =>
        {
            _ships.Visible = false;
            _phaseStart = Now();
            _mainStart = ThreadCpu.Now();
            EveryFrame = _ =>
            {
                baselineFrames++;
                _baselineGpuMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeGpu(_view.GetViewportRid()));
                _baselineEngineMs.Add(RenderingServer.ViewportGetMeasuredRenderTimeCpu(_view.GetViewportRid()));
            };
        }, until: () => Now() - _phaseStart >= BaselineSeconds,
            look: () =>
            {
                EveryFrame = null;
                _baselineMainMs = MainThreadMs(_mainStart, baselineFrames);
            });
    }

    /// <summary>The main thread's cost per frame, from its CPU time, over whole frames.</summary>
    private static double? MainThreadMs(TimeSpan? start, int frames) => ThreadCpu.Now() is { } end && start is { } begin && frames > 0 ? (end - begin).TotalMilliseconds / frames : null;

    /// <summary>
    /// Formats with two decimals in the invariant culture, and a null, including a lifted
    /// difference with a null side, prints "not measured".
    /// </summary>
    private static string Ms(double? value) => value is { } v ? v.ToString("0.00 ms", CultureInfo.InvariantCulture) : "not measured";

    protected override void Conclude()
    {
        // Passes only if the batcher assembled exactly 1000 ships, no re-sort dropped an instance,
        // the ships cover more than 0.5% of the frame, and more than 0.1% of it changed after the
        // simulated minute.
        Report.Criterion("1,000 assembled ships from 40 module meshes: drawn, within fixed capacities, as they move", _batcher.Assembled == AssembledShips && _droppedMost == 0 && _shipsShare > 0.005 && _movedShare > 0.001 ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            $"{_batcher.Assembled} assembled, {_batcher.Points.Visible(0)} points, {Enumerable.Range(0, _modules.Length).Sum(_batcher.Modules.Visible)} module instances, {_droppedMost} dropped at worst over 20 re-sorts; ships cover {_shipsShare:P1} of the frame, a minute later {_movedShare:P1} of it changed");
        Report.Criterion("rule 1: a belt moved in its shader disappears without a custom_aabb and shows with one", _beltWithout == 0 && _beltWith > 0 ? ProbeOutcome.Pass : ProbeOutcome.Fail, $"{_beltWithout} px without, {_beltWith} px with");
        // The frame count is floored at 1 only for display in the report text.
        var frames = Math.Max(1, _timedFrames);
        Report.Set("shipsMainThreadMs", _shipsMainMs is { } ms ? ProbeReport.Number(ms) : null);
        Report.Set("baselineMainThreadMs", _baselineMainMs is { } baseline ? ProbeReport.Number(baseline) : null);
        // The 41 buffers are the 40 module multimeshes plus the point multimesh, and the
        // allocation average falls back to 0 if no upload was measured.
        Report.Criterion("ships ≤ 1.5 ms of main-thread CPU per frame, positions included (the frame with ships minus the frame without), Medium tier (the reference laptop's numbers count)", ProbeOutcome.Manual, $"main thread {Ms(_shipsMainMs)} per frame with ships, {Ms(_baselineMainMs)} without: {Ms(_shipsMainMs - _baselineMainMs)} for the ships; of it our code (positions, batching, upload) p50 {Percentile(_oursMs, 0.5):0.00} ms, p95 {Percentile(_oursMs, 0.95):0.00} ms (positions and batching p50 {Percentile(_fillMs, 0.5):0.00} ms, upload of 41 buffers p50 {Percentile(_uploadMs, 0.5):0.00} ms, {(_uploadBytes.Count > 0 ? _uploadBytes.Average() : 0):0} B allocated per upload), the engine's cull and submit of the stage {Average(_shipsEngineMs) - Average(_baselineEngineMs):0.00} ms ({Average(_shipsEngineMs):0.00} against {Average(_baselineEngineMs):0.00} ms)");
        // The FPS divisor is floored at 1e-6 so that a zero-length timed phase cannot divide by
        // zero.
        Report.Criterion("ships ≤ 3 ms of GPU per frame (the frame with ships minus the frame without), Medium tier (the reference laptop's numbers count)", ProbeOutcome.Manual, $"{Average(_shipsGpuMs) - Average(_baselineGpuMs):0.00} ms ({Average(_shipsGpuMs):0.00} ms with ships, {Average(_baselineGpuMs):0.00} ms without); {_timedFrames / Math.Max(1e-6, _timedSeconds):0.0} FPS over {frames} frames; {_primitives} primitives per frame");
    }

    /// <summary>
    /// Fills the batcher at the eye and the current _t, then sends the result; the timed phase
    /// calls the two halves separately so each can be timed.
    /// </summary>
    private void Upload() { _batcher.Fill(Eye, _t); Send(); }

    private void Send()
    {
        for (var i = 0; i < _modules.Length; i++)
        {
            // The whole buffer for each mesh is written through the RenderingServer, then the
            // visible count is set so that only the filled instances out of the fixed capacity
            // draw.
            RenderingServer.MultimeshSetBuffer(_modules[i].GetRid(), _batcher.Modules.Buffer(i));
            _modules[i].VisibleInstanceCount = _batcher.Modules.Visible(i);
        }
        RenderingServer.MultimeshSetBuffer(_points.GetRid(), _batcher.Points.Buffer(0));
        _points.VisibleInstanceCount = _batcher.Points.Visible(0);
    }

    /// <summary>
    /// The fixed Everywhere box is used as the culling bound, so culling does not depend on the
    /// instance data being rewritten every frame; shadows are off for all ships.
    /// </summary>
    private static MultiMeshInstance3D Instances(string name, MultiMesh mesh, Material material) =>
        new() { Name = name, Multimesh = mesh, MaterialOverride = material, CustomAabb = Everywhere, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };

    /// <summary>
    /// Module i's mesh: one of five simple primitives, varied by the index.
    /// </summary>
    private static PrimitiveMesh ModuleMesh(int i) => (i % 5) switch
    {
        0 => new BoxMesh { Size = Vector3.One },
        1 => new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f - i % 3 * 0.12f, Height = 1, RadialSegments = 8 + i % 4 * 4, Rings = 1 },
        2 => new PrismMesh { Size = Vector3.One, LeftToRight = i % 7 / 6f },
        3 => new SphereMesh { Radius = 0.5f, Height = 1, RadialSegments = 8 + i % 3 * 4, Rings = 4 + i % 3 * 2 },
        _ => new CapsuleMesh { Radius = 0.3f, Height = 1, RadialSegments = 8, Rings = 2 },
    };

    /// <summary>
    /// Three thousand particles at seeded places on a ring, each with its angle in the custom data for the shader.
    /// </summary>
    private static MultiMeshInstance3D Belt()
    {
        // Custom data is enabled so that each particle can carry its angle for the shader.
        var particles = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true, Mesh = new SphereMesh { Radius = 6, Height = 12, RadialSegments = 8, Rings = 4 }, InstanceCount = BeltParticles };
        // A fixed seed gives the same particle layout on every run.
        var random = new Random(18);
        for (var i = 0; i < BeltParticles; i++)
        {
            // Radius jitters by up to 30 either side of 1500 and height by up to 20. Every
            // particle is placed on the +X axis, and the shader spreads them around the ring.
            var radius = BeltRadius + ((float)random.NextDouble() - 0.5f) * 60;
            var height = ((float)random.NextDouble() - 0.5f) * 40;
            particles.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(radius, height, 0)));
            // The angle is stored in the red channel: particle 750 of 3000 gets 750/3000 × τ,
            // which is τ/4.
            particles.SetInstanceCustomData(i, new Color(i / (float)BeltParticles * Mathf.Tau, 0, 0, 0));
        }
        var material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/probes/belt.gdshader") };
        material.SetShaderParameter("belt_center", BeltCenter);
        // The node is placed at the belt center and starts hidden; QueueBelt makes it visible and
        // sets its AABB.
        return new MultiMeshInstance3D { Name = "Belt", Multimesh = particles, MaterialOverride = material, Position = BeltCenter, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
    }

    /// <summary>
    /// Returns the viewport's current image as raw bytes for pixel differencing.
    /// </summary>
    private byte[] Capture() => CaptureImage(_view).GetData();

    /// <summary>A world position as a Vector3.</summary>
    private static Vector3 ToVector(Double3 value) => new((float)value.X, (float)value.Y, (float)value.Z);
}
