/*
 * Runs a scripted rendering probe inside a private SubViewport. Build queues every step through
 * Then, many as a setup action plus a look action that reads the rendered frame, and Conclude
 * turns the collected rows into pass or fail criteria. The jitter tracks move one sphere through
 * each placement scheme, compare its pixel centroid with a pinhole projection, and add one
 * JitterRow per location and scheme. The depth steps reuse one grid of plane instances built once,
 * swap its shader material and per-instance pair parameter, and turn each cell's red and green
 * pixels into DepthCellReading values. Tracks share _measured and _expected, which each track
 * clears first, so they must run in queue order.
 */
namespace AlteTor.Game.Dev.Probes;

using System.Globalization;
using System.Text.Json.Nodes;
using Godot;
using AlteTor.Game.Stage;
using AlteTor.Stage;
using AlteTor.Stage.Probes;
using AlteTor.Universe;

/// <summary>
/// Measures the precision scheme and the depth buffer on the renderer under test.
///
/// Precision: the camera sits 5 m from a sphere that moves 1 m in 1 cm steps, at three
/// locations and for several ways of placing the sphere; the drawn centroid is compared
/// with the ideal projection of each step.
///
/// Depth: pairs of planes in a grid, one column per distance and one row per separation,
/// drawn for each shader path and near plane and read back from the frame.
/// </summary>
public partial class PrecisionProbe : ProbeScript
{
    /// <summary>
    /// The size is also the row stride for indexing captured RGBA bytes, and the field of view
    /// feeds the focal length in Project and ViewPlane, so a change here moves the render and the
    /// arithmetic together.
    /// </summary>
    private const int ViewWidth = 1280;
    private const int ViewHeight = 720;
    private const float FieldOfView = 50f;

    /// <summary>
    /// The step loop includes both ends, giving 101 samples; 100 × 0.01 m is the 1 m of travel,
    /// from -0.5 m to +0.5 m in x.
    /// </summary>
    private const int Steps = 100;
    private const double StepMeters = 0.01;
    private const double ViewDistance = 5.0;
    private const double BallRadius = 0.1;

    /// <summary>
    /// Used in both directions: planned rows must stay strictly below it, control rows must reach
    /// it or not be drawn.
    /// </summary>
    private const double JitterLimitPx = 0.5;

    /// <summary>
    /// One grid row per separation (7) and one column per distance (12); both lengths drive
    /// CellRect, BuildPlanes and ReadColumn.
    /// </summary>
    private static readonly double[] Separations = [1e-07, 1e-06, 1e-05, 1e-04, 1e-03, 1e-02, 1e-01];
    private static readonly double[] Distances =
    [
        3.0, 30.0, 300.0, 3000.0, 20000.0, 300000.0, 1e7, 3e8, 149597870700.0, 1e14, 9.4607304725808e15, 9.4607304725808e20,
    ];
    private const int CellSize = 88;
    private const int CellGap = 8;

    private static readonly (string Id, SplitLocation Location)[] Locations =
    [
        ("1e5-ly", new SplitLocation(new Double3(1e5, 0, 0), Double3.Zero)),
        ("1-au", new SplitLocation(Double3.Zero, new Double3(149597870700.0, 0, 0))),
        ("1e7-m", new SplitLocation(Double3.Zero, new Double3(1e7, 0, 0))),
    ];

    private const int Segments = 64;

    /// <summary>
    /// Place maps eye and sphere to the sphere's node position and the camera's local translation;
    /// Planned decides which Conclude criterion a row falls under.
    /// </summary>
    private sealed record Scheme(string Id, bool Planned, Func<SplitLocation, SplitLocation, (Godot.Vector3 Position, Godot.Vector3 CameraLocal)> Place);

    /// <summary>
    /// Assigned in Build; any step that runs before Build would dereference null.
    /// </summary>
    private SubViewport _view = null!;
    private Camera3D _camera = null!;
    private MeshInstance3D _ball = null!;

    /// <summary>
    /// Per-track buffers, cleared at the start of each track; _jitter and _cases accumulate over
    /// the whole run and are read only by Conclude.
    /// </summary>
    private readonly List<(double X, double Y)> _measured = [];
    private readonly List<(double X, double Y)> _expected = [];
    private readonly List<JitterRow> _jitter = [];
    private readonly List<CaseRow> _cases = [];
    private readonly Dictionary<string, ShaderMaterial> _materials = [];
    /// <summary>
    /// Holds 7 × 12 × 2 = 168 instances, all sharing one mesh.
    /// </summary>
    private readonly List<MeshInstance3D> _planes = [];

    public override string ProbeName => "s16a";

    /// <summary>
    /// Enumerated in Build and again in Conclude; Conclude finds case rows by these ids, so both
    /// passes must see the same list.
    /// </summary>
    private static IEnumerable<(string Id, NearPlane Policy)> Policies =>
    [
        ("fixed-1m", NearPlane.Fixed),
        ("adaptive", NearPlane.Adaptive),
    ];

    protected override void Build()
    {
        // Anti-aliasing is off so the centroid and the red/green tests see unblended pixels, and
        // the view has its own world so only the probe's nodes are drawn.
        _view = new SubViewport
        {
            Name = "ProbeView",
            Size = new Vector2I(ViewWidth, ViewHeight),
            OwnWorld3D = true,
            TransparentBg = false,
            Msaa3D = Viewport.Msaa.Disabled,
            ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled,
            UseTaa = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(_view);
        _view.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = StageColors.ToGodot(ProbeColors.Sky),
                TonemapMode = Godot.Environment.ToneMapper.Linear,
                AmbientLightSource = Godot.Environment.AmbientSource.Disabled,
                ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            },
        });
        // The tracks restore these near and far values, because SetNear changes them for the depth
        // scenes.
        _camera = new Camera3D { Fov = FieldOfView, Near = 0.05f, Far = (float)DistanceMap.Far, Current = true };
        _view.AddChild(_camera);
        // The large custom AABB makes culling use this box instead of the small sphere's own
        // bounds.
        _ball = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = (float)BallRadius, Height = (float)(2 * BallRadius), RadialSegments = 48, Rings = 24 },
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = StageColors.ToGodot(ProbeColors.White) },
            CustomAabb = new Aabb(new Vector3(-1e7f, -1e7f, -1e7f), new Vector3(2e7f, 2e7f, 2e7f)),
            Visible = false,
        };
        _view.AddChild(_ball);
        // Must follow the viewport's creation, because every plane is added as its child.
        BuildPlanes();

        Report.Set("viewport", $"{ViewWidth}x{ViewHeight}");

        // Queue order: every jitter track for every location first, then hiding the sphere, then
        // the depth sweeps and cases per shader path.
        foreach (var (id, location) in Locations)
        {
            foreach (Scheme scheme in Schemes(id))
            {
                QueueTrack(id, location, scheme);
            }
        }

        Then(() => { _ball.Visible = false; });
        // These names are also the keys of _materials and part of the shader file names loaded in
        // BuildPlanes.
        foreach (string path in new[] { "fragment", "vertex" })
        {
            // Each value is passed to QueueSweep as its near-plane distance in metres.
            foreach (double separation in new[] { 1.0, 0.05 })
            {
                QueueSweep(path, separation);
            }
            foreach (DepthCase depthCase in DepthCase.All)
            {
                foreach (var (policyId, policy) in Policies)
                {
                    QueueCase(path, depthCase, policyId, policy);
                }
            }
        }
    }

    /// <summary>
    /// A planned row must be drawn at every step and stay under the limit; a control row
    /// passes when it is not drawn or jitters at or over the limit.
    /// </summary>
    protected override void Conclude()
    {
        // Max throws on an empty list; each location yields four planned schemes, so there are
        // twelve planned rows.
        var planned = _jitter.Where(row => row.Planned).ToList();
        double worst = planned.Max(row => row.JitterPx);
        // Found is checked as well because an undrawn track carries positive infinity as its
        // jitter.
        Report.Criterion(
            "jitter: 1 m of motion in 1 cm steps at 1e5 ly, 1 AU and 1e7 m (planned scheme, under 0.5 px)",
            planned.All(row => row.Found && row.JitterPx < JitterLimitPx) ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            string.Join(", ", planned.Select(row => $"{row.Location} {row.Scheme} {row.JitterPx.ToString("0.000", CultureInfo.InvariantCulture)} px")) +
                $"; worst {worst.ToString("0.000", CultureInfo.InvariantCulture)} px");

        // Four controls: float-world at each of the three locations plus double-metres at 1e5-ly.
        var control = _jitter.Where(row => !row.Planned).ToList();
        Report.Criterion(
            "jitter controls: without the scheme the same motion jitters (the harness can see it)",
            control.All(row => !row.Found || row.JitterPx >= JitterLimitPx) ? ProbeOutcome.Pass : ProbeOutcome.Fail,
            string.Join(", ", control.Select(row =>
                row.Found ? $"{row.Location} {row.Scheme} {row.JitterPx.ToString("0.0", CultureInfo.InvariantCulture)} px" : $"{row.Location} {row.Scheme} not drawn")));

        // Must match the path names queued in Build, or the filtered rows come back empty and All
        // passes vacuously.
        string[] paths = ["fragment", "vertex"];
        foreach (string path in paths)
        {
            foreach ((string policyId, _) in Policies)
            {
                var rows = _cases.Where(row => row.Path == path && row.Policy == policyId).ToList();
                Report.Criterion(
                    $"depth, {path} path, {policyId} near plane: no z-fighting in the scenes of the case table",
                    rows.All(row => row.Met) ? ProbeOutcome.Pass : ProbeOutcome.Fail,
                    string.Join(", ", rows.Select(row =>
                        string.Create(CultureInfo.InvariantCulture, $"{row.Case} {row.Reading} vs {row.Required:0e0}{(row.Met ? "" : " NOT MET")}"))));
            }
        }
    }

    /// <summary>
    /// The location id only decides whether the double-metres control is added.
    /// </summary>
    private static IEnumerable<Scheme> Schemes(string location)
    {
        // The offset is taken in doubles, passed through DistanceMap.Mapped and only then narrowed
        // to float, with the camera left at the origin.
        yield return new("camera-origin", true,
            (eye, ball) => (ToVector(DistanceMap.Mapped(ball.OffsetFrom(eye))), Godot.Vector3.Zero));
        yield return new("zoom-space", true, ThroughTheZoomSpace());
        foreach (double offset in new[] { 1000.0, 20000.0 })
        {
            // The id divides the offset by 1000, so 1000 gives origin-1km and 20000 gives
            // origin-20km.
            yield return new($"origin-{offset / 1000:0}km", true, (eye, ball) =>
            {
                // The origin is the eye shifted +x; with offset 1000 the camera lands at (-1000,
                // 0, 0) and the sphere near (-1000.5 … -999.5, 0, -5), so both are rounded to
                // float at that magnitude before the GPU subtracts them.
                var origin = eye with { LocalM = eye.LocalM + new Double3(offset, 0, 0) };
                return (ToVector(ball.OffsetFrom(origin)), ToVector(eye.OffsetFrom(origin)));
            });
        }
        // Both absolute positions are narrowed to float before any subtraction.
        yield return new("float-world", false,
            (eye, ball) => (ToVector(Absolute(ball)), ToVector(Absolute(eye))));
        if (location == "1e5-ly")
        {
            yield return new("double-metres", false,
                (eye, ball) => (ToVector(Absolute(ball) - Absolute(eye)), Godot.Vector3.Zero));
        }
    }

    /// <summary>
    /// Through the view at <paramref name="where"/> for one scheme: move the sphere one
    /// centimetre per step, record the drawn centroid and the ideal projection of each step,
    /// then report the jitter and the travel of both tracks.
    /// </summary>
    private void QueueTrack(string location, SplitLocation where, Scheme scheme)
    {
        // The eye sits 5 m along +z from the track centre, so the sphere is 5 m down the camera's
        // -z view direction.
        SplitLocation eye = where with { LocalM = where.LocalM + new Double3(0, 0, ViewDistance) };
        // Resets shared state so this track's frames show only the sphere under the standard near
        // and far planes.
        Then(() =>
        {
            _measured.Clear();
            _expected.Clear();
            _camera.Near = 0.05f;
            _camera.Far = (float)DistanceMap.Far;
            _ball.Visible = true;
            HidePlanes();
        });
        for (int step = 0; step <= Steps; step++)
        {
            // Step 0 puts the sphere at x = -0.5 m, step 50 at 0, step 100 at +0.5 m.
            SplitLocation ball = where with { LocalM = where.LocalM + new Double3(step * StepMeters - 0.5, 0, 0) };
            Then(
                setup: () =>
                {
                    (Godot.Vector3 position, Godot.Vector3 cameraLocal) = scheme.Place(eye, ball);
                    // The basis is reset to identity each step, so only the scheme's translation
                    // differs between schemes.
                    _ball.Position = position;
                    _camera.Transform = new Godot.Transform3D(Godot.Basis.Identity, cameraLocal);
                },
                look: () =>
                {
                    // The expected point always comes from the exact double offset, whatever the
                    // scheme, so any rounding in the scheme shows up as a difference from it.
                    _expected.Add(Project(ball.OffsetFrom(eye)));
                    // A frame with fewer than 20 bright pixels has no centroid and is recorded as
                    // a NaN pair.
                    _measured.Add(Centroid(Capture()) ?? (double.NaN, double.NaN));
                },
                frames: 1);
        }
        Then(() =>
        {
            // A track counts as drawn only when every one of the 101 steps produced a centroid.
            bool drawn = _measured.All(point => !double.IsNaN(point.X));
            double jitter = drawn ? TrackError.Jitter(_measured, _expected) : double.PositiveInfinity;
            double travelled = drawn ? _measured[^1].X - _measured[0].X : double.NaN;
            // Example: the ideal track runs from about 562.8 px to 717.2 px, an expected travel of
            // about 154.4 px.
            double expected = _expected[^1].X - _expected[0].X;
            _jitter.Add(new JitterRow(location, scheme.Id, scheme.Planned, drawn, jitter, travelled, expected));
            Report.Rows("jitter").Add(new JsonObject
            {
                ["location"] = location,
                ["scheme"] = scheme.Id,
                ["planned"] = scheme.Planned,
                ["drawnEveryStep"] = drawn,
                ["jitterPx"] = ProbeReport.Number(jitter),
                ["travelPx"] = ProbeReport.Number(travelled),
                ["expectedTravelPx"] = ProbeReport.Number(expected),
            });
        });
    }

    /// <summary>
    /// The sphere placed through <see cref="SystemView"/>: eye and sphere are given relative
    /// to a star, and the view's mapped relative position is drawn with the camera at the origin.
    /// </summary>
    private static Func<SplitLocation, SplitLocation, (Godot.Vector3 Position, Godot.Vector3 CameraLocal)> ThroughTheZoomSpace()
    {
        // Schemes calls this once per location, so each location gets its own closure with fresh
        // view and truth state.
        var display = new SystemDisplay(new DisplayCurve(1.495978707e10, 149597870700.0), new DisplayBody[]
        {
            new(-1, 1_000_000, 1.495978707e11),
            new(0, 0.001, 1000100),
        });
        // One array reused on every call and handed to Update each time.
        Double3[] truth = new Double3[2];
        SystemView? view = null;
        return (eye, ball) =>
        {
            // Here eye minus star is (1.495978707e11, 1000100, 0), and truth[0] below is
            // (1.495978707e11, 0, 0) from the star, so body 0 sits 1000100 m from the eye along y.
            SplitLocation star = eye.Plus(new Double3(-1.495978707e11, -1000100, 0));
            // The eye is fixed within a track, so the view is built once per track and then only
            // updated.
            if (view is null || view.Star != star)
            {
                view = new SystemView(star, 7e8, display);
            }
            truth[0] = new Double3(1.495978707e11, 0, 0);
            truth[1] = ball.OffsetFrom(star);
            view.Update(eye, truth);
            // Body 1 is the sphere; its view-relative position is mapped and drawn with the camera
            // at the origin.
            return (ToVector(DistanceMap.Mapped(view.Relative(1))), Godot.Vector3.Zero);
        };
    }

    /// <summary>
    /// Two planes, one per side, for every separation row and distance column, sharing one
    /// strip mesh. Hidden until a depth scene shows them.
    /// </summary>
    private void BuildPlanes()
    {
        foreach (string path in new[] { "fragment", "vertex" })
        {
            _materials[path] = new ShaderMaterial
            {
                Shader = GD.Load<Shader>($"res://shaders/probes/depth_{path}.gdshader"),
            };
        }
        // The same mesh serves every plane; only the per-instance shader parameters tell them
        // apart.
        ArrayMesh sphere = Strip();
        for (int band = 0; band < Separations.Length; band++)
        {
            for (int column = 0; column < Distances.Length; column++)
            {
                // The two instances of a cell differ only by this sign, which ShowPlanes passes on
                // in the pair parameter.
                foreach (float side in new[] { 1f, -1f })
                {
                    var plane = new MeshInstance3D
                    {
                        Mesh = sphere,
                        MaterialOverride = _materials["fragment"],
                        CustomAabb = new Aabb(new Vector3(-2e6f, -2e6f, -2e6f), new Vector3(4e6f, 4e6f, 4e6f)),
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                        Visible = false,
                    };
                    // The grid layout never changes, so each plane's screen cell is set once here,
                    // while the pair parameter changes per scene.
                    plane.SetInstanceShaderParameter("cell", ViewPlane(CellRect(column, band)));
                    // ShowPlanes reads these three values back to build each plane's pair
                    // parameter.
                    plane.SetMeta("column", column);
                    plane.SetMeta("rel", Separations[band]);
                    plane.SetMeta("side", side);
                    _view.AddChild(plane);
                    _planes.Add(plane);
                }
            }
        }
    }

    /// <summary>
    /// The sweep gives each column its own distance; a case gives every column the same distance.
    /// </summary>
    private void ShowPlanes(string path, Func<int, double> distanceOf)
    {
        foreach (MeshInstance3D plane in _planes)
        {
            plane.MaterialOverride = _materials[path];
            int column = plane.GetMeta("column").AsInt32();
            float rel = (float)plane.GetMeta("rel").AsDouble();
            float side = plane.GetMeta("side").AsSingle();
            // Packs the column's distance, the row's separation and the side sign, with the last
            // slot unused.
            plane.SetInstanceShaderParameter("pair", new Vector4(
                (float)distanceOf(column),
                rel,
                side,
                0));
            plane.Visible = true;
        }
    }

    private void HidePlanes()
    {
        foreach (MeshInstance3D plane in _planes)
        {
            plane.Visible = false;
        }
    }

    /// <summary>
    /// Every plane pair at its column's distance with the given near plane: saves the frame
    /// and reports each column's reading beside the modelled resolvable separations.
    /// </summary>
    private void QueueSweep(string path, double near)
    {
        DepthCellReading[] columns = new DepthCellReading[Distances.Length];
        Then(
            setup: () =>
            {
                SetNear(near);
                ShowPlanes(path, column => Distances[column]);
            },
            look: () =>
            {
                Godot.Image image = CaptureImage(_view);
                // Invariant formatting gives names such as near1m and near0.05m.
                image.SavePng(FilePath(string.Create(CultureInfo.InvariantCulture, $"s16a-depth-{path}-near{near:0.##}m-{Report.Renderer}.png")));
                byte[] rgba = image.GetData();
                for (int column = 0; column < Distances.Length; column++)
                {
                    columns[column] = ReadColumn(rgba, column);
                    double distance = Distances[column];
                    double mapped = DistanceMap.Map(distance);
                    Report.Rows("depthSweep").Add(new JsonObject
                    {
                        ["path"] = path,
                        ["near"] = near,
                        ["distanceM"] = distance,
                        ["mappedZ"] = mapped,
                        ["measured"] = columns[column].ToString(),
                        ["estimate"] = columns[column].Estimate is double e ? JsonValue.Create(e) : null,
                        ["atLeast"] = columns[column].AtLeast,
                        ["atMost"] = ProbeReport.Number(columns[column].AtMost),
                        ["modelReverseFloat32"] = ProbeReport.Number(Model(DepthBuffer.ReverseFloat32, distance, near)),
                        ["modelReverseUnorm24"] = ProbeReport.Number(Model(DepthBuffer.ReverseUnorm24, distance, near)),
                        ["modelUnorm24"] = ProbeReport.Number(Model(DepthBuffer.Unorm24, distance, near)),
                    });
                }
            },
            frames: 2);
    }

    /// <summary>
    /// One case of the case table at its pair distance with the policy's near plane; the
    /// median column reading decides whether the required separation is met.
    /// </summary>
    private void QueueCase(string path, DepthCase depthCase, string policyId, NearPlane policy)
    {
        // The near plane depends on the case's nearest distance through the policy, not on the
        // pair distance.
        double near = policy.For(depthCase.NearestDistance);
        Then(
            setup: () =>
            {
                SetNear(near);
                // With one distance everywhere, the twelve columns are repeated measurements of
                // the same pair.
                ShowPlanes(path, _ => depthCase.PairDistance);
            },
            look: () =>
            {
                byte[] rgba = Capture();
                List<DepthCellReading> cells = Enumerable.Range(0, Distances.Length).Select(column => ReadColumn(rgba, column)).ToList();
                // Orders by Estimate; a reading without one sorts as 0 when AtMost is finite and
                // as positive infinity otherwise. With 12 cells, index 6 picks the upper of the
                // two middle readings.
                DepthCellReading reading = cells.OrderBy(r => r.Estimate ?? (r.AtMost < double.PositiveInfinity ? 0 : double.PositiveInfinity))
                    .ElementAt(cells.Count / 2);
                bool met = reading.Meets(depthCase.Required);
                _cases.Add(new CaseRow(path, policyId, depthCase.Id, reading, depthCase.Required, met));
                Report.Rows("depthCases").Add(new JsonObject
                {
                    ["path"] = path,
                    ["policy"] = policyId,
                    ["case"] = depthCase.Id,
                    ["near"] = near,
                    ["nearestM"] = depthCase.NearestDistance,
                    ["pairM"] = depthCase.PairDistance,
                    ["required"] = depthCase.Required,
                    ["measured"] = reading.ToString(),
                    ["met"] = met,
                    ["modelReverseFloat32"] = ProbeReport.Number(Model(DepthBuffer.ReverseFloat32, depthCase.PairDistance, near)),
                    ["modelUnorm24"] = ProbeReport.Number(Model(DepthBuffer.Unorm24, depthCase.PairDistance, near)),
                });
            },
            frames: 2);
    }

    private static double Model(DepthBuffer buffer, double distance, double near)
    {
        // Returns NaN when the mapped distance falls inside the near plane. The far distance is
        // the camera's far plane.
        return DistanceMap.Map(distance) < near ? double.NaN : DepthPrecision.ResolvableRelative(buffer, distance, near, DistanceMap.Far);
    }

    /// <summary>One column's reading, combined from the cell of each separation row.</summary>
    private static DepthCellReading ReadColumn(byte[] rgba, int column)
    {
        // One reading per separation row, combined at the end into the column's reading.
        var rows = new List<DepthCellReading>();
        for (int band = 0; band < Separations.Length; band++)
        {
            Godot.Rect2I cell = CellRect(column, band);
            // One flag per pixel column of the cell.
            var crossed = new bool[CellSize];
            for (int x = 0; x < CellSize; x++)
            {
                // Pixel columns with x < 44 are tested for red, the rest for green.
                bool upper = x < CellSize / 2;
                // Rows 0, 1, 86 and 87 of each cell are skipped, leaving a 2-pixel margin at top
                // and bottom.
                for (int y = 2; y < CellSize - 2; y++)
                {
                    // Assumes 4 bytes per pixel with no row padding; for cell (0, 0), x = 0, y = 2
                    // gives ((28 + 2) × 1280 + 68) × 4 = 153872.
                    int offset = ((cell.Position.Y + y) * ViewWidth + cell.Position.X + x) * 4;
                    // A pixel counts as red only when red is high and green low, and as green the
                    // other way round.
                    bool red = rgba[offset] > 127 && rgba[offset + 1] < 128;
                    bool green = rgba[offset + 1] > 127 && rgba[offset] < 128;
                    // The first pixel that isn't the expected colour marks the column crossed and
                    // ends its scan.
                    if (upper ? !red : !green)
                    {
                        crossed[x] = true;
                        break;
                    }
                }
            }
            rows.Add(DepthCellReading.Of(crossed, Separations[band]));
        }
        return DepthCellReading.Combine(rows);
    }

    private static Godot.Rect2I CellRect(int column, int row)
    {
        // Example: the grid is 12 × 88 + 11 × 8 = 1144 px wide and 7 × 88 + 6 × 8 = 664 px high,
        // so it starts at left 68 and top 28.
        int gridWidth = Distances.Length * CellSize + (Distances.Length - 1) * CellGap;
        int gridHeight = Separations.Length * CellSize + (Separations.Length - 1) * CellGap;
        int left = (ViewWidth - gridWidth) / 2;
        int top = (ViewHeight - gridHeight) / 2;
        return new Godot.Rect2I(left + column * (CellSize + CellGap), top + row * (CellSize + CellGap), CellSize, CellSize);
    }

    /// <summary>The screen rect's corners as view-space slopes at unit depth.</summary>
    private static Vector4 ViewPlane(Godot.Rect2I rect)
    {
        // Focal length in pixels is 360 / tan 25° ≈ 772; cell (0, 0) from (68, 28) to (156, 116)
        // gives about (-0.741, 0.430, -0.627, 0.316).
        double focal = (ViewHeight / 2.0) / Math.Tan(Mathf.DegToRad(FieldOfView) / 2.0);
        return new Vector4(
            (float)((rect.Position.X - ViewWidth / 2.0) / focal),
            (float)((ViewHeight / 2.0 - rect.Position.Y) / focal),
            (float)((rect.End.X - ViewWidth / 2.0) / focal),
            (float)((ViewHeight / 2.0 - rect.End.Y) / focal));
    }

    private void SetNear(double near)
    {
        // Clears whatever translation the last jitter step left on the camera.
        _camera.Transform = Godot.Transform3D.Identity;
        _camera.Near = (float)near;
        _camera.Far = (float)DistanceMap.Far;
        // Only the fragment material receives this value, at 1.5 × near; near 0.05 gives 0.075.
        _materials["fragment"].SetShaderParameter("quad_distance", (float)(near * 1.5));
    }

    /// <summary>
    /// A triangle strip of 64 segments; the vertex positions are left at zero and only the
    /// texture coordinates vary along the strip.
    /// </summary>
    private static ArrayMesh Strip()
    {
        // 65 segment boundaries with two vertices each give 130 vertices.
        var vertices = new Godot.Vector3[(Segments + 1) * 2];
        var uvs = new Godot.Vector2[(Segments + 1) * 2];
        for (int segment = 0; segment <= Segments; segment++)
        {
            // u runs from 0 to 1 along the strip and v is 0 or 1 on its two edges.
            float ty = segment / (float)Segments;
            uvs[segment * 2] = new Godot.Vector2(ty, 0);
            uvs[segment * 2 + 1] = new Godot.Vector2(ty, 1);
        }
        var arrays = new Godot.Collections.Array();
        // The surface array needs one slot per array type, so it is sized to Max before the two
        // used slots are filled.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.TriangleStrip, arrays);
        return mesh;
    }

    private byte[] Capture()
    {
        return CaptureImage(_view).GetData();
    }

    /// <summary>
    /// Folds light-years and metres into one double, so at 1e5 ly the metre part is held only as
    /// precisely as a double of that size allows.
    /// </summary>
    private static AlteTor.Universe.Double3 Absolute(SplitLocation location) =>
        location.GalaxyLy * Units.MetersPerLightYear + location.LocalM;

    /// <summary>Pinhole projection at the sphere's distance; FOV is the vertical angle.</summary>
    private static (double X, double Y) Project(AlteTor.Universe.Double3 relative)
    {
        double focal = (ViewHeight / 2.0) / Math.Tan(Mathf.DegToRad(FieldOfView) / 2.0);
        // The camera looks along -z, so a point 5 m ahead has Z = -5 and depth 5; at x = 0.5 that
        // gives 640 + 0.5 / 5 × 772 ≈ 717.2.
        double depth = -relative.Z;
        return (ViewWidth / 2.0 + relative.X / depth * focal, ViewHeight / 2.0 - relative.Y / depth * focal);
    }

    /// <summary>
    /// Averages the centres of all pixels whose red byte exceeds 127 over the whole frame, reading
    /// 4 bytes per pixel.
    /// </summary>
    private static (double X, double Y)? Centroid(byte[] rgba)
    {
        double sumX = 0;
        double sumY = 0;
        long count = 0;
        for (int y = 0; y < ViewHeight; y++)
        {
            int row = y * ViewWidth * 4;
            for (int x = 0; x < ViewWidth; x++)
            {
                if (rgba[row + x * 4] > 127)
                {
                    sumX += x + 0.5;
                    sumY += y + 0.5;
                    count++;
                }
            }
        }
        // Fewer than 20 bright pixels counts as not drawn and returns null.
        return count < 20 ? null : (sumX / count, sumY / count);
    }

    /// <summary>
    /// Each component is narrowed from double to float here, which is where the schemes that pass
    /// unmapped large values lose precision.
    /// </summary>
    private static Godot.Vector3 ToVector(AlteTor.Universe.Double3 value) => new((float)value.X, (float)value.Y, (float)value.Z);

    private sealed record JitterRow(string Location, string Scheme, bool Planned, bool Found, double JitterPx, double TravelPx, double ExpectedTravelPx);

    private sealed record CaseRow(string Path, string Policy, string Case, DepthCellReading Reading, double Required, bool Met);
}
