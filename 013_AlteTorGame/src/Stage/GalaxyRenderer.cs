using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Universe;
using Godot;
using Double3 = AlteTor.Universe.Double3;
using Galaxy = AlteTor.Universe.Galaxy;
using GalaxyStar = AlteTor.Universe.GalaxyStar;
using SectorIndex = AlteTor.Universe.SectorIndex;

namespace AlteTor.Game.Stage;

/// <summary>
/// Everything that is far from home painted as light: the resident stars, the link ribbons, the height stalks, the
/// sparse cloud of sectors, the galaxy impostor and its core. Positions are taken relative to the floating origin in
/// doubles before they are handed to the renderer as floats.
/// </summary>
public partial class GalaxyRenderer : Node3D
{
    /// <summary>
    /// Per instance: 12 floats of 3x4 transform, 4 of colour and 4 of custom data. This is the
    /// layout Godot expects from a Transform3D multimesh with colours and custom data, so every
    /// buffer is capacity × 20 floats.
    /// </summary>
    private const int Floats = 20;
    private GalaxyBudget _budget;
    private Task? _linkSearch;
    private LinkSearch? _linkFound;
    private FloatingOrigin? _linkOrigin;
    private int _linkGeneration;

    /// <summary>True between a rebuild being asked for and the renderer catching up.</summary>
    public bool NeedsRebuild { get; private set; } = true;

    public int StarCount { get; private set; }
    public int LinkCount { get; private set; }
    public int CloudCount { get; private set; }

    /// <summary>True while the background link search is still running.</summary>
    public bool LinksPending => _linkSearch is { IsCompleted: false };
    public int VisibleStars { get; private set; }
    public int VisibleLinks { get; private set; }
    public int VisibleStalks { get; private set; }
    public int VisibleCloud { get; private set; }
    public double ImpostorAlpha { get; private set; }
    public GalaxyBudget Budget => _budget;

    private MultiMesh _stars = null!;
    private MultiMesh _linkMesh = null!;
    private MultiMesh _stalkMesh = null!;
    private MultiMesh _cloud = null!;
    private MultiMesh _core = null!;
    private ShaderMaterial _starMaterial = null!;
    private ShaderMaterial _linkMaterial = null!;
    private ShaderMaterial _stalkMaterial = null!;
    private ShaderMaterial _cloudMaterial = null!;
    private ShaderMaterial _impostorMaterial = null!;
    private ShaderMaterial _coreMaterial = null!;
    private float[] _starBuffer = [];
    private float[] _linkBuffer = [];
    private float[] _stalkBuffer = [];
    private float[] _cloudBuffer = [];
    private readonly float[] _coreBuffer = new float[Floats];
    private string _homeCode = "";
    private Color _linkColor;
    private Color _stalkColor;
    private Color _coreColor;

    public void Build(DensityTable table, GalaxyBudget budget, string homeCode, Color linkColor, Color stalkColor, Color coreColor)
    {
        ArgumentNullException.ThrowIfNull(table);
        Name = "Galaxy";
        _homeCode = homeCode;
        _linkColor = linkColor;
        _stalkColor = stalkColor;
        _coreColor = coreColor;

        _impostorMaterial = new ShaderMaterial { Shader = Load("galaxy_impostor") };
        _impostorMaterial.SetShaderParameter(Density, DensityTexture(table));
        _impostorMaterial.SetShaderParameter(Brightness, 0.8f);
        MeshInstance3D impostor = new() { Name = "Impostor", Mesh = ImpostorGrid() };
        impostor.MaterialOverride = _impostorMaterial;
        impostor.CustomAabb = Everywhere;
        impostor.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(impostor);

        // Among these transparent materials a higher priority is drawn over a lower one. The cloud
        // goes under the stars, links and stalks over both, and the core on top.
        _starMaterial = new ShaderMaterial { Shader = Load("galaxy_points"), RenderPriority = 0 };
        _cloudMaterial = new ShaderMaterial { Shader = Load("sector_cloud"), RenderPriority = -1 };
        _linkMaterial = new ShaderMaterial { Shader = Load("link_ribbon"), RenderPriority = 1 };
        _linkMaterial.SetShaderParameter(FadeFromLy, 12f);
        _linkMaterial.SetShaderParameter(FadeToLy, 30f);
        // The stalks use the same ribbon shader as the links, narrowed to 0.6 pixels.
        _stalkMaterial = new ShaderMaterial { Shader = Load("link_ribbon"), RenderPriority = 1 };
        _stalkMaterial.SetShaderParameter(WidthPx, 0.6f);
        _stalkMaterial.SetShaderParameter(FadeFromLy, 12f);
        _stalkMaterial.SetShaderParameter(FadeToLy, 30f);
        _coreMaterial = new ShaderMaterial { Shader = Load("points"), RenderPriority = 2 };
        _coreMaterial.SetShaderParameter(Glow, 1f);
        // The core is created before SetBudget, whose sweep keeps it by name.
        _core = Set("Core", _coreMaterial, 1);

        SetBudget(budget);
    }

    public void SetBudget(GalaxyBudget budget)
    {
        // _stars is null until the first call, so the call from Build always builds the meshes,
        // even when the budget equals the stored one.
        if (_budget == budget && _stars is not null) { return; }
        _budget = budget;
        NeedsRebuild = true;
        // Removing before QueueFree frees the names at once, so the new Stars, Links and other
        // nodes are not renamed as duplicates of nodes still waiting to be freed. Impostor and
        // Core are made once in Build and kept.
        foreach (Node child in GetChildren())
        {
            if (child.Name == "Impostor" || child.Name == "Core") { continue; }
            RemoveChild(child);
            child.QueueFree();
        }
        _cloud = Set("Clouds", _cloudMaterial, budget.CloudPoints);
        _stars = Set("Stars", _starMaterial, budget.Stars);
        _linkMesh = Set("Links", _linkMaterial, budget.Links);
        _stalkMesh = Set("Stalks", _stalkMaterial, budget.Stars);
        _starBuffer = new float[budget.Stars * Floats];
        _linkBuffer = new float[budget.Links * Floats];
        _stalkBuffer = new float[budget.Stars * Floats];
        _cloudBuffer = new float[budget.CloudPoints * Floats];
    }

    /// <summary>
    /// Re-reads the resident field and re-paints the points and stalks around <paramref name="origin"/>. Called when
    /// residency changes or the far frame is re-anchored; between times the shader handles the camera moving.
    /// </summary>
    public void Rebuild(GalaxyField field, FloatingOrigin origin, Double3 focusLy)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(origin);

        IReadOnlyList<GalaxyStar> stars = field.Stars;
        int count = 0;
        // A skipped home star takes no slot. Stars past the budget are not painted.
        for (int i = 0; i < stars.Count && count < _budget.Stars; i++)
        {
            GalaxyStar star = stars[i];
            // The home star is never painted: the traveller is standing where it rises.
            if (star.Code == _homeCode) { continue; }
            Double3 position = origin.LightYearsTo(GalaxyField.PositionOf(in star));
            Rgb colour = BodyLooks.StarColor(star.Class);
            // The colour comes from the star's class, never from the colour the star was asked to be.
            Write(_starBuffer, count, position,
                (float)colour.R, (float)colour.G, (float)colour.B, 1f,
                (float)BodyLooks.StarLuminosity(star.Class), 0f, 0f);
            // The stalk rises from the plane under the star, never from the star itself, so the foot is fixed in the sky and the
            // top moves with the camera: that is what makes the height readable as parallax instead of drifting with it.
            Double3 foot = origin.LightYearsTo(HeightStalks.FootOf(in star));
            // Each stalk instance sits at the star, and its foot goes into the custom data.
            Write(_stalkBuffer, count, position,
                _stalkColor.R, _stalkColor.G, _stalkColor.B, _stalkColor.A, (float)foot.X, (float)foot.Y, (float)foot.Z);
            count++;
        }
        StarCount = count;
        _stars.Buffer = _starBuffer;
        _stalkMesh.Buffer = _stalkBuffer;

        // The link search runs in the background on a snapshot of the resident stars; the generation number lets
        // TakeLinks drop the result of an older search.
        LinkCount = 0;
        // Hides the previous links until the new result arrives.
        _linkMesh.VisibleInstanceCount = 0;
        // The worker reads this copy, never the live list, which may change before it finishes.
        // Link indices refer to this array.
        GalaxyStar[] snapshot = stars.ToArray();
        int generation = ++_linkGeneration;
        int budget = _budget.Links;
        // Links are placed against the origin of the Rebuild that started the search, not a later
        // one.
        _linkOrigin = origin;
        // Clears any unread result of the previous search, so TakeLinks cannot pick it up before
        // the new search finishes.
        Interlocked.Exchange(ref _linkFound, null);
        _linkSearch = Task.Run(() =>
        {
            List<AlteTor.Stage.JumpLinks.Link> links;
            try { links = AlteTor.Stage.JumpLinks.Nearest(snapshot, focusLy, 9d, budget); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                GD.PushWarning("Jump link search failed: " + error.Message);
                links = new List<AlteTor.Stage.JumpLinks.Link>();
            }
            Interlocked.Exchange(ref _linkFound, new LinkSearch(generation, snapshot, links));
        });

        CloudCount = WriteClouds(field, origin);
        _cloud.Buffer = _cloudBuffer;
        NeedsRebuild = false;
    }

    /// <summary>Updates the per-frame shader parameters and visible counts; the meshes keep the geometry.</summary>
    public void Render(Vector3 camLy, Vector3 focusLy, Vector3 camGalaxyLy, Double3 coreRel, in GalaxyState state,
        float farBrightness, float farSize)
    {
        _starMaterial.SetShaderParameter(CamLy, camLy);
        _starMaterial.SetShaderParameter(Brightness, (float)(farBrightness * state.LocalAlpha));
        _starMaterial.SetShaderParameter(SizeBoost, farSize);
        // Below 0.001 the instances are hidden rather than drawn at near-zero alpha.
        VisibleStars = state.LocalAlpha > 0.001 ? StarCount : 0;
        _stars.VisibleInstanceCount = VisibleStars;

        TakeLinks();
        _linkMaterial.SetShaderParameter(CamLy, camLy);
        _linkMaterial.SetShaderParameter(FocusLy, focusLy);
        // Links and stalks fade with the local alpha as well as their own.
        double linkAlpha = state.LinkAlpha * state.LocalAlpha;
        _linkMaterial.SetShaderParameter(Alpha, (float)linkAlpha);
        VisibleLinks = linkAlpha > 0.001 ? LinkCount : 0;
        _linkMesh.VisibleInstanceCount = VisibleLinks;

        _stalkMaterial.SetShaderParameter(CamLy, camLy);
        _stalkMaterial.SetShaderParameter(FocusLy, focusLy);
        double stalkAlpha = state.StalkAlpha * state.LocalAlpha;
        _stalkMaterial.SetShaderParameter(Alpha, (float)stalkAlpha);
        VisibleStalks = stalkAlpha > 0.001 ? StarCount : 0;
        _stalkMesh.VisibleInstanceCount = VisibleStalks;

        _cloudMaterial.SetShaderParameter(CamLy, camLy);
        _cloudMaterial.SetShaderParameter(Alpha, (float)state.CloudAlpha);
        // The cloud fades on its own alpha, and the shader also receives the local alpha.
        _cloudMaterial.SetShaderParameter(LocalAlpha, (float)state.LocalAlpha);
        VisibleCloud = state.CloudAlpha > 0.001 ? CloudCount : 0;
        _cloud.VisibleInstanceCount = VisibleCloud;

        // The impostor is cut out where the resident sector cloud covers it.
        _impostorMaterial.SetShaderParameter(CamLy, camGalaxyLy);
        // CloudRadius 4 at CloudAlpha 1 gives a hole of 4 × 64 = 256 light-years. The hole shrinks
        // to nothing as the cloud fades, and the impostor fills back in.
        double radiusLy = state.CloudAlpha * _budget.CloudRadius * 64d;
        _impostorMaterial.SetShaderParameter(HoleLy, (float)radiusLy);
        _impostorMaterial.SetShaderParameter(Alpha, (float)state.ImpostorAlpha);
        ImpostorAlpha = state.ImpostorAlpha;

        // The single core instance is rewritten every frame. Its fade goes into the colour's alpha
        // and the halo size into the first custom value.
        Double3 corePosition = DistanceMap.Mapped(coreRel);
        Write(_coreBuffer, 0, corePosition,
            _coreColor.R, _coreColor.G, _coreColor.B, (float)(_coreColor.A * state.CoreAlpha),
            (float)state.CoreHaloPx, 0f, 0f);
        _core.Buffer = _coreBuffer;
        _core.VisibleInstanceCount = state.CoreAlpha > 0.001 ? 1 : 0;
    }

    public void SetPixelScale(float scale)
    {
        _starMaterial.SetShaderParameter(PxScale, scale);
        _linkMaterial.SetShaderParameter(PxScale, scale);
        _stalkMaterial.SetShaderParameter(PxScale, scale);
        _cloudMaterial.SetShaderParameter(PxScale, scale);
        _coreMaterial.SetShaderParameter(PxScale, scale);
    }

    /// <summary>Takes the finished worker output, if it belongs to the current generation, and copies it into the link buffer once.</summary>
    private void TakeLinks()
    {
        // The exchange takes the result, so each result is copied at most once. A result from an
        // older generation is taken and dropped here, and null means the worker has not finished.
        if (_linkOrigin is null || Interlocked.Exchange(ref _linkFound, null) is not var (generation, stars, links)
            || generation != _linkGeneration) { return; }

        // From here LinksPending reads false.
        _linkSearch = null;
        FloatingOrigin origin = _linkOrigin;
        for (int slot = 0; slot < links.Count; slot++)
        {
            AlteTor.Stage.JumpLinks.Link link = links[slot];
            Double3 a = origin.LightYearsTo(GalaxyField.PositionOf(in stars[link.A]));
            Double3 b = origin.LightYearsTo(GalaxyField.PositionOf(in stars[link.B]));
            // Dimmer with length, down to 0.45 at the nine light-year reach.
            float dim = (float)(1d - 0.55 * link.LengthLy / 9d);
            Write(_linkBuffer, slot, a, _linkColor.R, _linkColor.G, _linkColor.B, _linkColor.A * dim,
                (float)b.X, (float)b.Y, (float)b.Z);
        }
        LinkCount = links.Count;
        _linkMesh.Buffer = _linkBuffer;
    }

    /// <summary>
    /// Paints each existing sector within the cloud radius around the field's centre as a single soft point, tinted and
    /// brightened by the density sampled at the sector's centre.
    /// </summary>
    private int WriteClouds(GalaxyField field, FloatingOrigin origin)
    {
        if (field.Centre is not { } centre) { return 0; }

        DensityTable table = field.Table;
        int bound = _budget.CloudRadius;
        int count = 0;
        for (int dy = -bound; dy <= bound; dy++)
        {
            for (int dz = -bound; dz <= bound; dz++)
            {
                for (int dx = -bound; dx <= bound; dx++)
                {
                    // Only sectors inside the sphere of radius bound count. A bound of zero leaves
                    // only the centre sector.
                    if (dx * dx + dy * dy + dz * dz > bound * bound) { continue; }
                    // Flags the centre sector and its immediate neighbours.
                    bool tile = Math.Abs(dx) <= 1 && Math.Abs(dy) <= 1 && Math.Abs(dz) <= 1;
                    SectorIndex sector = new(centre.Sx + dx, centre.Sy + dy, centre.Sz + dz);
                    // Sectors that do not exist take no slot. Once the budget is full the loops
                    // keep running but write nothing, and this check keeps the buffer from
                    // overflowing.
                    if (!GalaxyField.Exists(sector) || count >= _budget.CloudPoints) { continue; }

                    Double3 corner = Galaxy.CornerOf(sector);
                    Double3 centreLy = new(corner.X + 32d, corner.Y + 32d, corner.Z + 32d);
                    // 262144 is 64³, and the centre is the corner plus 32, half of that 64.
                    double luminosity = table.DensityAt(centreLy.X, centreLy.Y, centreLy.Z) * 262144d;
                    // Sectors too thin to show are left out of the count.
                    if (luminosity < 0.5) { continue; }

                    (double tr, double tg, double tb) = GalaxyImpostor.Tint(table.ComponentAt(centreLy.X, centreLy.Z));
                    (double jx, double jy, double jz) = SectorCloud.JitterOf(sector);
                    Double3 position = new(centreLy.X + jx, centreLy.Y + jy, centreLy.Z + jz);
                    // The colour is the tint; the custom data carries the brightness and the neighbour flag.
                    Write(_cloudBuffer, count, origin.LightYearsTo(position),
                        (float)tr, (float)tg, (float)tb, 1f, (float)luminosity, tile ? 1f : 0f, 0f);
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>One 3D instance: the identity basis, the position, a colour and up to three scalars.</summary>
    private static void Write(float[] buffer, int instance, Double3 position, float r, float g, float b, float a,
        float custom0, float custom1, float custom2)
    {
        // Positions are narrowed to float only here, after the origin was subtracted in doubles.
        int o = instance * Floats;
        buffer[o + 0] = 1f; buffer[o + 1] = 0f; buffer[o + 2] = 0f; buffer[o + 3] = (float)position.X;
        buffer[o + 4] = 0f; buffer[o + 5] = 1f; buffer[o + 6] = 0f; buffer[o + 7] = (float)position.Y;
        buffer[o + 8] = 0f; buffer[o + 9] = 0f; buffer[o + 10] = 1f; buffer[o + 11] = (float)position.Z;
        buffer[o + 12] = r; buffer[o + 13] = g; buffer[o + 14] = b; buffer[o + 15] = a;
        buffer[o + 16] = custom0; buffer[o + 17] = custom1; buffer[o + 18] = custom2; buffer[o + 19] = 0f;
    }

    private MultiMesh Set(string name, ShaderMaterial material, int capacity)
    {
        // Godot lets TransformFormat, UseColors and UseCustomData change only while InstanceCount
        // is zero, so the initializer must set them before InstanceCount. A capacity of zero still
        // gets one instance, which stays hidden because VisibleInstanceCount is zero.
        MultiMesh mesh = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One },
            InstanceCount = Math.Max(1, capacity),
            VisibleInstanceCount = 0,
        };
        MultiMeshInstance3D instance = new()
        {
            Name = name,
            Multimesh = mesh,
            MaterialOverride = material,
            CustomAabb = Everywhere,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(instance);
        return mesh;
    }

    private static ImageTexture DensityTexture(DensityTable table)
    {
        float[] pixels = GalaxyImpostor.Pixels(table);
        byte[] bytes = new byte[pixels.Length * sizeof(float)];
        Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
        // 256×256 Rgbf is three floats per pixel, so Pixels must return exactly 196608 floats
        // (786432 bytes) for the image to be made.
        Image image = Image.CreateFromData(256, 256, false, Image.Format.Rgbf, bytes);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The impostor plane, subdivided 128x128 so each cell is 1024 light-years wide. Where the texture is empty the
    /// alpha is zero, so the sky is what it was.
    /// </summary>
    private static ArrayMesh ImpostorGrid()
    {
        // This gives 129 × 129 vertices and 128 × 128 × 2 triangles, spanning ±65536 light-years
        // on X and Z at height zero.
        const int n = 128;
        float extent = (float)GalaxyImpostor.SizeLy;
        float half = extent / 2f;

        Vector3[] vertices = new Vector3[(n + 1) * (n + 1)];
        Vector2[] uvs = new Vector2[vertices.Length];
        for (int z = 0; z <= n; z++)
        {
            for (int x = 0; x <= n; x++)
            {
                float u = x / (float)n;
                float v = z / (float)n;
                vertices[z * (n + 1) + x] = new Vector3(-half + u * extent, 0f, -half + v * extent);
                uvs[z * (n + 1) + x] = new Vector2(u, v);
            }
        }

        int[] indices = new int[n * n * 6];
        int k = 0;
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                int a = z * (n + 1) + x;
                int b = a + 1;
                int c = a + (n + 1);
                int d = c + 1;
                indices[k++] = a; indices[k++] = c; indices[k++] = b;
                indices[k++] = b; indices[k++] = c; indices[k++] = d;
            }
        }

        Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        ArrayMesh mesh = new();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    private static Shader Load(string name) => StageResources.Load(name);

    private static readonly StringName CamLy = "cam_ly";
    private static readonly StringName Alpha = "alpha";
    private static readonly StringName Brightness = "brightness";
    private static readonly StringName SizeBoost = "size_boost";
    private static readonly StringName PxScale = "px_scale";
    private static readonly StringName FocusLy = "focus_ly";
    private static readonly StringName LocalAlpha = "local_alpha";
    private static readonly StringName FadeFromLy = "fade_from_ly";
    private static readonly StringName FadeToLy = "fade_to_ly";
    private static readonly StringName HoleLy = "hole_ly";
    private static readonly StringName Density = "density";
    private static readonly StringName WidthPx = "width_px";
    private static readonly StringName Glow = "glow";

    /// <summary>The whole region the cloud occupies is smaller than this, so nothing it draws is ever clipped away.</summary>
    private static readonly Aabb Everywhere = new(new Vector3(-1e7f, -1e7f, -1e7f), new Vector3(2e7f, 2e7f, 2e7f));
}
