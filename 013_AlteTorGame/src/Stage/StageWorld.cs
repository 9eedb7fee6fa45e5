/*
 * Builds a Godot scene for one star system, then on each Render call copies values already
 * computed in a StageFrame into shader parameters and node settings. Build must run once first. It
 * creates the camera, the sky environment, the galaxy renderer, the star impostors, one surface,
 * optional atmosphere and orbit per body, and a marker multimesh sized to the body count. Render
 * orients the camera at the origin, rebuilds and draws the galaxy, then for each body sets
 * surface, air and orbit parameters. It writes a point-marker row for each body that is too small
 * on screen. Bodies are addressed by the same index in _bodies, the system and the frame's view.
 */
using System;
using System.Collections.Generic;
using AlteTor.Game.Theme;
using AlteTor.Session;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Universe;
using Godot;

namespace AlteTor.Game.Stage;

/// <summary>P1d: frame に整形を任せ、この世界は値を流し込んで描画だけを行う。
/// 距離の扱いは来ない。ここから先は 星あり系 で、すべて相対の float だ。</summary>
public partial class StageWorld : Node3D
{
    /// <summary>
    /// Shader parameter names are created once and reused on every SetShaderParameter call in
    /// Render, rather than converted from strings each frame.
    /// </summary>
    private static readonly StringName Center = "center";
    private static readonly StringName Radius = "radius";
    private static readonly StringName CamAlt = "cam_alt";
    private static readonly StringName BoundRadius = "bound_radius";
    private static readonly StringName BodyBasis = "body_basis";
    private static readonly StringName SunDir = "sun_dir";
    private static readonly StringName SunColor = "sun_color";
    private static readonly StringName SunIntensity = "sun_intensity";
    private static readonly StringName CloudPhase = "cloud_phase";
    private static readonly StringName Flow = "flow";
    private static readonly StringName FlowNext = "flow_next";
    private static readonly StringName FlowBlend = "flow_blend";
    private static readonly StringName PxPerRadius = "px_per_radius";
    private static readonly StringName Top = "top";
    private static readonly StringName Drift = "drift";
    private static readonly StringName BandBrightness = "band_brightness";
    private static readonly StringName StarBrightness = "star_brightness";
    private static readonly StringName CenterDir = "center_dir";
    private static readonly StringName Focus = "focus";
    private static readonly StringName AxisA = "axis_a";
    private static readonly StringName AxisB = "axis_b";
    private static readonly StringName OrbitRadius = "orbit_radius";
    private static readonly StringName Phase = "phase";
    private static readonly StringName Tint = "tint";
    private static readonly StringName Planetshine = "planetshine";
    private static readonly StringName PxScale = "px_scale";
    /// <summary>
    /// Spans -1e7 to +1e7 on each axis. It is the CustomAabb for impostors, orbits and markers,
    /// whose nodes stay at the origin while their shaders place them through parameters.
    /// </summary>
    private static readonly Aabb Everywhere =
        new(new Vector3(-1e7f, -1e7f, -1e7f), new Vector3(2e7f, 2e7f, 2e7f));

    private PlaceholderSystem _system;
    private StageResources _resources;
    /// <summary>
    /// Kept in the same order as system.Bodies, so index i here matches PositionOf(i),
    /// view.Relative(i) and the marker rows.
    /// </summary>
    private readonly List<BodyVisual> _bodies = [];
    private Color _starColor;
    private ShaderMaterial _sky;
    private ShaderMaterial _star;
    private ShaderMaterial _starGlow;
    private GalaxyField _field;
    private FloatingOrigin _galaxyOrigin;
    private MultiMesh _markers;
    private ShaderMaterial _markerMaterial;
    /// <summary>
    /// Holds 20 floats per marker instance, allocated in AddMarkers once the body count is known.
    /// </summary>
    private float[] _markerBuffer = [];
    /// <summary>
    /// Starts as NaN so the first positive scale never equals it and is always pushed to the
    /// materials.
    /// </summary>
    private float _pixelScale = float.NaN;
    /// <summary>
    /// Assigned only in Environment(), so Glow can be used only after Build.
    /// </summary>
    private Godot.Environment _environment;

    public Camera3D Camera { get; private set; }

    public Color OrbitColor { get; set; }

    public Color LinkColor { get; set; } = GamePalette.WithAlpha(GamePalette.Info, 0.4f);

    public Color StalkColor { get; set; } = GamePalette.WithAlpha(GamePalette.LineStrong, 0.35f);

    public Color CoreColor { get; set; } = GamePalette.WithAlpha(GamePalette.Accent, 0.6f);

    /// <summary>
    /// Measured in degrees. Build copies it into the camera, and Render reads it again for the
    /// frustum height and the pixels-per-radian factor.
    /// </summary>
    public float FieldOfView { get; set; } = (float)CameraComfort.Default.VerticalFieldOfView;

    public GalaxyRenderer Galaxy { get; private set; }

    /// <summary>
    /// Index of a body whose orbit line gets the raised 1.35 base alpha in OrbitTint.
    /// </summary>
    public int? Selected { get; set; }

    public bool Glow { get => _environment.GlowEnabled; set => _environment.GlowEnabled = value; }

    /// <summary>
    /// Runs once before Render. AddChild order matters: the environment reads _system, the galaxy
    /// reads _field, and the bodies read the star color set by AddStar.
    /// </summary>
    public void Build(GalaxyField galaxy, PlaceholderSystem system, StageResources shared = null,
        GalaxyBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(galaxy);
        ArgumentNullException.ThrowIfNull(system);
        _system = system;
        // Shared resources supply the impostor quad, the orbit strip mesh and the orbit material
        // used by every body.
        _resources = shared ?? new StageResources();
        Name = "StageWorld";
        Camera = new Camera3D
        {
            Name = "Camera",
            Near = 1f,
            Far = (float)DistanceMap.Far,
            Fov = FieldOfView,
            Current = true,
        };
        AddChild(Camera);
        AddChild(Environment());
        _field = galaxy;
        // LinkColor, StalkColor and CoreColor are read here, so changing them after Build does not
        // reach the galaxy renderer.
        AddGalaxy(system, budget ?? GalaxyBudget.For(QualityTier.Standard));
        AddStar(system);
        for (var i = 0; i < system.Bodies.Count; i++)
            _bodies.Add(AddBody(system.Bodies[i], i));
        // Must follow the body loop, because the marker instance count and buffer size come from
        // _bodies.Count.
        AddMarkers();
    }

    /// <summary>frame は呼び出しの都度作る射影済みの値で<b>計算はしない</b>。</summary>
    public void Render(StageFrame frame, Vector2 frustumOffset)
    {
        var pose = frame.Pose;
        var view = frame.View;
        // The camera always sits at the origin, since all positions are relative to the eye. The Z
        // column is -Forward because a Godot camera looks down its local -Z.
        Camera.Transform = new Transform3D(new Basis(ToVector(pose.Right), ToVector(pose.Up),
            ToVector(-pose.Forward)), Vector3.Zero);
        Camera.Near = (float)DistanceMap.NearPlane(view.NearestSurface);
        // Computes 2·near·tan(fov/2), the full frustum height at the near plane. For example, near
        // 1 and fov 60° give about 1.155. frustumOffset is then scaled in units of that height.
        var halfHeight = 2f * Camera.Near * Mathf.Tan(Mathf.DegToRad(FieldOfView) / 2f);
        Camera.SetFrustum(halfHeight, frustumOffset * halfHeight, Camera.Near, Camera.Far);

        var t = frame.UniverseTime;
        var animationSeconds = frame.AnimationSeconds;
        SetPixelScale((float)frame.PixelScale);
        // Viewport height is floored at 1 so a collapsed viewport still gives a positive factor.
        var pxPerRadian = PixelsPerRadian(Math.Max(1f, GetViewport().GetVisibleRect().Size.Y), FieldOfView);
        // Index -1 addresses the star, whose eye-relative position centres both star impostors and
        // gives each body its sun direction.
        var centerRel = view.Relative(-1);
        var (drift, driftEccentricity) = StageAnimation.Drift(animationSeconds);
        var driftHigh = new Vector2((float)drift, (float)driftEccentricity);
        _star.SetShaderParameter(Center, ToVector(centerRel));
        _star.SetShaderParameter(Drift, driftHigh);
        _starGlow.SetShaderParameter(Center, ToVector(centerRel));
        _starGlow.SetShaderParameter(Drift, driftHigh);

        // Rebuilds the galaxy when the floating origin shifts, when the field changes, or when the
        // renderer asks for it. The focus is given in light years, adding the coarse GalaxyLy part
        // to the metre part converted to light years.
        if (_galaxyOrigin.Update(pose.Eye) || frame.Galaxy.FieldChanged || Galaxy.NeedsRebuild)
            Galaxy.Rebuild(_field, _galaxyOrigin, frame.Pose.Focus.GalaxyLy
                                                  + frame.Pose.Focus.LocalM / Units.MetersPerLightYear);
        var eyeRelGalaxy = _galaxyOrigin.LightYearsTo(pose.Eye);
        var eyeGalaxyLy = pose.Eye.GalaxyLy + pose.Eye.LocalM / Units.MetersPerLightYear;
        // Goes from 0 near the star (within 20 ly) to 1 beyond 250 ly of it. At 0 the far stars
        // use size 0.9 and brightness 1.0, the band 1 and sky stars 1. At 1 these become 2.3, 1.5,
        // 0 and 0.3.
        var lifted = Smoothstep.Between(20.0, 250.0,
            pose.Eye.OffsetFrom(view.Star).Length / Units.MetersPerLightYear);
        // Offset from the eye to the provisional galactic core, with no local metre part.
        var coreToEye = new SplitLocation(CoreHighlight.ProvisionalLy, Double3.Zero).OffsetFrom(pose.Eye);
        var galaxyState = frame.Galaxy;
        Galaxy.Render(ToVector(eyeRelGalaxy), ToVector(_galaxyOrigin.LightYearsTo(pose.Focus)),
            ToVector(eyeGalaxyLy), coreToEye, in galaxyState,
            farSize: (float)(0.9 + 1.4 * lifted), farBrightness: (float)(1.0 + 0.5 * lifted));
        _sky.SetShaderParameter(BandBrightness, (float)(1.0 - lifted));
        _sky.SetShaderParameter(StarBrightness, (float)(1.0 - 0.7 * lifted));

        var gasFlow = StageAnimation.GasFlowAt(animationSeconds);
        var markers = 0;
        for (var i = 0; i < _bodies.Count; i++)
        {
            var visual = _bodies[i];
            var body = visual.Body;
            // Star-relative position, so its length is the distance to the star that drives the
            // light intensity.
            var bodyPos = _system.PositionOf(i, t);
            var relative = view.Relative(i);
            var distance = relative.Length;
            var distanceFromStar = bodyPos.Length;
            // Points from the body toward the star in eye-relative space. It is shared by the
            // surface and atmosphere shaders.
            var bodyToStar = (centerRel - relative).Normalized;
            var intensity = SunIntensityAt(distanceFromStar);
            var bodyBasis = SpinBasis(body, t);
            var surface = visual.Surface;
            surface.SetShaderParameter(Center, ToVector(relative));
            surface.SetShaderParameter(Radius, (float)body.RadiusM);
            // The bound radius is 2% beyond the body radius, the same factor AddBody uses when a
            // body has an atmosphere.
            const double rimMargin = 1.02;
            surface.SetShaderParameter(BoundRadius, (float)(body.RadiusM * rimMargin));
            surface.SetShaderParameter(BodyBasis, bodyBasis);
            surface.SetShaderParameter(SunDir, ToVector(bodyToStar));
            surface.SetShaderParameter(SunIntensity, intensity);
            // Angular radius asin(R/d), with d floored at R so the eye inside the body gives π/2.
            // For example, R 6.4e6 m at d 6.4e8 m gives about 0.01 rad, or about 9.4 px at 935
            // px/rad.
            var px = Math.Asin(Math.Min(1.0, body.RadiusM / Math.Max(distance, body.RadiusM))) * pxPerRadian;
            if (visual.Gas)
            {
                surface.SetShaderParameter(Flow, (float)gasFlow.Flow);
                surface.SetShaderParameter(FlowNext, (float)gasFlow.Next);
                surface.SetShaderParameter(FlowBlend, (float)gasFlow.Blend);
                surface.SetShaderParameter(PxPerRadius, (float)px);
            }
            else
            {
                // Eye altitude above the surface, negative when the eye is inside the radius.
                surface.SetShaderParameter(CamAlt, (float)(distance - body.RadiusM));
                // Advances 0.0015 rad per second and wraps at 2π, so one cloud cycle takes about
                // 4189 seconds.
                surface.SetShaderParameter(CloudPhase, (float)((animationSeconds * 0.0015) % (2 * Math.PI)));
                if (body.IsMoon)
                {
                    // Direction from the moon to its parent, with a fixed 0.02 planetshine
                    // strength in w.
                    var toParent = (view.Relative(body.Parent) - relative).Normalized;
                    surface.SetShaderParameter(Planetshine, new Vector4((float)toParent.X,
                        (float)toParent.Y, (float)toParent.Z, 0.02f));
                }
            }

            var air = visual.Air;
            if (air is not null)
            {
                air.SetShaderParameter(Center, ToVector(relative));
                air.SetShaderParameter(SunDir, ToVector(bodyToStar));
                air.SetShaderParameter(SunIntensity, intensity);
            }

            // A moon's orbit phase is measured around its parent's position, while a planet's is
            // measured around the star at the origin.
            var bodyAbout = body.IsMoon ? _system.PositionOf(body.Parent, t) : Double3.Zero;
            var about = view.OrbitCentre(i);
            var orbitRadius = view.OrbitRadius(i);
            var (axisA, axisB) = OrbitAxes(body);
            var orbitMat = visual.Orbit;
            // All orbits share one material, so per-body values go through instance parameters on
            // each MeshInstance3D.
            orbitMat.SetInstanceShaderParameter(Focus, ToVector(about));
            orbitMat.SetInstanceShaderParameter(AxisA, ToVector(axisA));
            orbitMat.SetInstanceShaderParameter(AxisB, ToVector(axisB));
            orbitMat.SetInstanceShaderParameter(OrbitRadius, (float)orbitRadius);
            orbitMat.SetInstanceShaderParameter(Phase,
                (float)OrbitFraction(bodyPos - bodyAbout, axisA, axisB));
            orbitMat.SetInstanceShaderParameter(Tint, OrbitTint(i, body, frame, distance,
                about, orbitRadius, pxPerRadian));

            // Is 1 below 1.5 px of angular radius and 0 above 4 px, so point markers replace
            // bodies only while they are tiny on screen.
            var pointW = 1 - Smoothstep.Between(1.5, 4.0, px);
            var pointFade = pointW * view.Visibility(i, pxPerRadian);
            if (pointFade > 0.01)
            {
                var mapped = DistanceMap.Mapped(relative);
                var color = visual.MarkerColor;
                // A row follows Godot's MultiMesh layout for Transform3D with colors and custom
                // data. That is 12 floats of a 3×4 transform (identity basis, mapped origin in the
                // fourth column), then 4 color floats, then 4 custom floats.
                var line = _markerBuffer.AsSpan(markers * 20, 20);
                line[0] = 1f;
                line[1] = 0f;
                line[2] = 0f;
                line[3] = (float)mapped.X;
                line[4] = 0f;
                line[5] = 1f;
                line[6] = 0f;
                line[7] = (float)mapped.Y;
                line[8] = 0f;
                line[9] = 0f;
                line[10] = 1f;
                line[11] = (float)mapped.Z;
                line[12] = color.R;
                line[13] = color.G;
                line[14] = color.B;
                // Alpha is the fade times 1.4 for planets or 0.9 for moons, so it can exceed 1.
                line[15] = (float)(pointFade * (body.IsMoon ? 0.9 : 1.4));
                // The first custom float carries the point size, 4.9 for planets and 3.4 for
                // moons.
                line[16] = body.IsMoon ? 3.4f : 4.9f;
                line[17] = 0f;
                line[18] = 0f;
                line[19] = 0f;
                // Visible rows are packed at the front of the buffer, and stale rows past the
                // count are not drawn.
                markers++;
            }
        }

        // The whole buffer is uploaded every frame, and VisibleInstanceCount limits drawing to the
        // rows written this frame.
        _markers.Buffer = _markerBuffer;
        _markers.VisibleInstanceCount = markers;
    }

    private void SetPixelScale(float scale)
    {
        // Skips the upload when nothing changed, so the galaxy, glow, marker and orbit materials
        // are touched only on a new scale.
        if (scale == _pixelScale) return;
        // Rejects zero, negative and NaN scales, keeping the last valid one.
        if (!(scale > 0)) return;
        _pixelScale = scale;
        Galaxy.SetPixelScale(scale);
        _starGlow.SetShaderParameter(PxScale, scale);
        _markerMaterial.SetShaderParameter(PxScale, scale);
        foreach (var visual in _bodies)
            visual.Orbit.SetInstanceShaderParameter(PxScale, scale);
    }

    /// <summary>
    /// Scales as (AU/d)^0.55, clamped to 0.3–2.4, then multiplied by 2.8. At 1 AU the result is
    /// 2.8. At 4 AU it is 4^-0.55 ≈ 0.466, giving about 1.31. Distance is floored at 1 m.
    /// </summary>
    public static float SunIntensityAt(double distanceM)
        => (float)(2.8 * Math.Clamp(Math.Pow(Units.MetersPerAstronomicalUnit / Math.Max(distanceM, 1.0), 0.55), 0.3, 2.4));

    /// <summary>
    /// Half the viewport height divided by tan(fov/2). For example, 1080 px at 60° gives 540/0.577
    /// ≈ 935 px per radian.
    /// </summary>
    public static double PixelsPerRadian(double viewportHeight, double fieldOfView)
        => Math.Max(1.0, viewportHeight) / 2.0 / Math.Tan(Mathf.DegToRad(fieldOfView) / 2.0);

    private Color OrbitTint(int index, PlaceholderBody body, StageFrame frame, double bodyDistance,
        Double3 aroundRel, double orbitRadius, double pxPerRad)
    {
        // Base alpha is 0.85 for planets and 0.55 for moons. The selected body is raised to 1.35
        // before the visibility fades multiply in.
        var alpha = body.IsMoon ? 0.55 : 0.85;
        if (Selected == index) alpha = 1.35;
        alpha *= frame.View.OrbitVisibility(index, pxPerRad);
        if (body.IsMoon)
            alpha *= Smoothstep.Between(18, 60, Math.Atan(orbitRadius / Math.Max(aroundRel.Length, 1)) * pxPerRad);
        if (frame.FocusIndex == index)
            alpha *= Smoothstep.Between(60, 600, bodyDistance / body.RadiusM);
        return new Color(OrbitColor, (float)alpha);
    }

    private static (Double3 AxisA, Double3 AxisB) OrbitAxes(PlaceholderBody body)
    {
        // Node is the angle of axisA in the XZ plane, with Y up.
        var axisA = new Double3(Math.Cos(body.Node), 0.0, Math.Sin(body.Node));
        // Is perpendicular to axisA and tilted out of the XZ plane by the inclination. Both axes
        // have unit length, so the orbit shader can build a circle from them.
        var axisB = new Double3(
            -Math.Sin(body.Node) * Math.Cos(body.Inclination),
            Math.Sin(body.Inclination),
            Math.Cos(body.Node) * Math.Cos(body.Inclination));
        return (axisA, axisB);
    }

    private static double OrbitFraction(Double3 offset, Double3 axisA, Double3 axisB)
    {
        // Angle of the offset in the orbit plane as a fraction of a turn. An offset along axisB
        // gives atan2(1,0)/2π = 0.25. Negative results are shifted into [0,1).
        var fraction = Math.Atan2(Double3.Dot(offset, axisB), Double3.Dot(offset, axisA))
                       / (2 * Math.PI);
        return fraction < 0 ? fraction + 1 : fraction;
    }

    private static Basis SpinBasis(PlaceholderBody body, double t)
    {
        // Axial tilt is 0.41 rad for terran bodies and 0.12 rad for every other kind.
        var tilt = body.Kind == BodyKind.Terran ? 0.41 : 0.12;
        var period = body.DayHours * 3600.0;
        // Fraction of the current day times 2π. For example, t equal to 1.5 day periods gives a
        // half turn, π.
        var angle = (t / period % 1.0) * Math.PI * 2.0;
        var spin = new Basis(Vector3.Up, (float)angle);
        // Spins about Y first, then tilts the spun basis about X.
        return new Basis(Vector3.Right, (float)tilt) * spin;
    }

    private static Vector3 ToVector(Double3 value) => new((float)value.X, (float)value.Y, (float)value.Z);
    private static Shader Load(string name) => StageResources.Load(name);

    private WorldEnvironment Environment()
    {
        _sky = new ShaderMaterial { Shader = Load("sky") };
        // Points from the star toward the galaxy coordinate origin. It is set once, since the
        // system does not move.
        var centerDir = (-_system.StarPosition).Normalized;
        _sky.SetShaderParameter(CenterDir, ToVector(centerDir));
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky { SkyMaterial = _sky, ProcessMode = Sky.ProcessModeEnum.Automatic,
                RadianceSize = Sky.RadianceSizeEnum.Size32 },
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Rgb(0.03, 0.035, 0.05).ToGodot(),
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            TonemapMode = Godot.Environment.ToneMapper.Agx,
            TonemapExposure = 1f,
            GlowEnabled = true,
            GlowIntensity = 0.55f,
            GlowStrength = 1.0f,
            GlowBloom = 0.02f,
            GlowHdrThreshold = 1.1f,
            GlowHdrScale = 2f,
            GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Additive,
        };
        // Glow level 0 is disabled, and the mid levels 1–3 carry most of the glow.
        environment.SetGlowLevel(0, 0f);
        environment.SetGlowLevel(1, 0.6f);
        environment.SetGlowLevel(2, 0.8f);
        environment.SetGlowLevel(3, 0.6f);
        environment.SetGlowLevel(4, 0.5f);
        environment.SetGlowLevel(5, 0.3f);
        _environment = environment;
        return new WorldEnvironment { Name = "Environment", Environment = environment };
    }

    private void AddGalaxy(PlaceholderSystem system, GalaxyBudget budget)
    {
        // The galaxy's floating origin starts at the star, so the first Render measures eye
        // movement from there.
        _galaxyOrigin = new FloatingOrigin(new SplitLocation(system.StarPosition, Double3.Zero));
        Galaxy = new GalaxyRenderer();
        Galaxy.Build(_field.Table, budget, system.Code, LinkColor, StalkColor, CoreColor);
        AddChild(Galaxy);
    }

    private void AddStar(PlaceholderSystem system)
    {
        // The black-body star color is reused as sun_color by every surface and atmosphere built
        // afterwards.
        _starColor = BodyLooks.BlackBody(system.StarTemperatureK).ToGodot();
        _star = new ShaderMaterial { Shader = Load("star") };
        _star.SetShaderParameter(Radius, (float)system.StarRadiusM);
        _star.SetShaderParameter(BodyBasis, Basis.Identity);
        _star.SetShaderParameter("color", _starColor);
        _star.SetShaderParameter("intensity", 4.5f);
        AddChild(Impostor("Star", _star));
        // Render priority 3 draws the glow after the star disc and after atmospheres and markers
        // at priority 2.
        _starGlow = new ShaderMaterial { Shader = Load("star_glow"), RenderPriority = 3 };
        _starGlow.SetShaderParameter(Radius, (float)system.StarRadiusM);
        _starGlow.SetShaderParameter("color", _starColor);
        _starGlow.SetShaderParameter("intensity", 1.3f);
        _starGlow.SetShaderParameter("min_px", 5.7f);
        _starGlow.SetShaderParameter("glow_px", 37f);
        AddChild(Impostor("StarGlow", _starGlow));
    }

    private BodyVisual AddBody(PlaceholderBody body, int index)
    {
        var look = BodyLooks.For(body.Kind);
        // A negative shader index in the look marks a gas body, which selects the gas shader and
        // the flow branch in Render.
        var gas = look.Shader < 0;
        var surface = new ShaderMaterial { Shader = Load(gas ? "body_gas" : "body_solid") };
        surface.SetShaderParameter(SunColor, _starColor);
        surface.SetShaderParameter("seed", SeedVector(body.Seed));
        for (var i = 0; i < 4; i++)
            surface.SetShaderParameter($"col{i}", look.Palette[i].ToGodot());
        if (gas)
        {
            surface.SetShaderParameter("band_count", (float)look.Bands);
            surface.SetShaderParameter("turbulence", body.Kind == BodyKind.GasGiant ? 1f : 0.55f);
            if (body.Kind == BodyKind.GasGiant)
                surface.SetShaderParameter("storm", new Vector4(-0.36f, 1.2f, 0.09f, 0.85f));
        }
        else
        {
            surface.SetShaderParameter("noise_vol", NoiseTexture.Texture);
            surface.SetShaderParameter("kind", look.Shader);
            surface.SetShaderParameter("cloud_cover", (float)look.CloudCover);
            surface.SetShaderParameter("crater_amount", (float)look.Craters);
            surface.SetShaderParameter("cap_start", (float)look.CapStart);
            surface.SetShaderParameter("sea_level", (float)look.SeaLevel);
            surface.SetShaderParameter("has_atmo", look.Atmosphere ? 1f : 0f);
        }

        // The impostor is the shared quad, and the shader draws the body around the center
        // parameter set in Render.
        AddChild(Impostor("Body " + body.Code, surface));
        ShaderMaterial air = null;
        if (look.Atmosphere)
        {
            air = new ShaderMaterial { Shader = Load("atmosphere"), RenderPriority = 2 };
            air.SetShaderParameter(Radius, (float)body.RadiusM);
            // The atmosphere shell top lies 101004 m above the surface radius.
            air.SetShaderParameter(Top, (float)(body.RadiusM + 101004.0));
            air.SetShaderParameter(SunColor, _starColor);
            air.SetShaderParameter("h_r", 8417f);
            air.SetShaderParameter("h_m", 1010.04f);
            air.SetShaderParameter("beta_m", 8e-6f);
            // The surface gets the same scattering heights and coefficient as the air shader, so
            // the lit ground matches the sky.
            surface.SetShaderParameter("h_r", 8417f);
            surface.SetShaderParameter("h_m", 1010.04f);
            surface.SetShaderParameter("beta_m", 8e-6f);
            // Render sets the same 1.02 bound radius again each frame for every body.
            surface.SetShaderParameter(BoundRadius, (float)(body.RadiusM * 1.02));
            AddChild(Impostor("Air " + body.Code, air));
        }

        // The mesh and material are shared by every body's orbit. Only the instance parameters set
        // in Render and SetPixelScale differ between bodies.
        var orbit = new MeshInstance3D
        {
            Name = "Orbit " + body.Code,
            Mesh = _resources.OrbitStrip,
            MaterialOverride = _resources.OrbitMaterial,
            CustomAabb = Everywhere,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(orbit);
        var marker = look.Marker.ToGodot();
        return new BodyVisual(body, index, surface, air, orbit, gas, marker);
    }

    private void AddMarkers()
    {
        _markers = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One },
            InstanceCount = _bodies.Count,
        };
        // Sized for every body at once, since Render may write a marker row for each of them.
        _markerBuffer = new float[_bodies.Count * 20];
        _markerMaterial = new ShaderMaterial { Shader = Load("points"), RenderPriority = 2 };
        _markerMaterial.SetShaderParameter("glow", 0.25f);
        var instance = new MultiMeshInstance3D
        {
            Name = "Markers",
            Multimesh = _markers,
            MaterialOverride = _markerMaterial,
            CustomAabb = Everywhere,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(instance);
    }

    /// <summary>
    /// Every impostor reuses the shared quad mesh. Position and size come from its material's
    /// parameters.
    /// </summary>
    private MeshInstance3D Impostor(string name, ShaderMaterial material)
    {
        return new MeshInstance3D
        {
            Name = name,
            Mesh = _resources.ImpostorQuad,
            MaterialOverride = material,
            CustomAabb = Everywhere,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>
    /// Splits the seed's low 30 bits into three 10-bit fields, each scaled to 0–40. For example,
    /// seed 1023 gives (40, 0, 0). Higher bits are ignored.
    /// </summary>
    private static Vector3 SeedVector(uint seed)
        => new((seed & 1023u) / 1023f * 40f, ((seed >> 10) & 1023u) / 1023f * 40f,
            ((seed >> 20) & 1023u) / 1023f * 40f);

    /// <summary>
    /// Holds what Render needs per body. Air is null for bodies without an atmosphere, and Gas
    /// selects which shader branch receives parameters.
    /// </summary>
    private sealed record BodyVisual(PlaceholderBody Body, int Index, ShaderMaterial Surface,
        ShaderMaterial Air, MeshInstance3D Orbit, bool Gas, Color MarkerColor);
}
