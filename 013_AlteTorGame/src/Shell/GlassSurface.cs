using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>A panel surface: real Blur=0 shader glass over a mode's glass plates, or a CC0 body-colour panel over a dialog's panel plate. The two paths and the outline are <see cref="SurfaceRules"/>; this renders them.</summary>
public partial class GlassSurface : Control
{
    private readonly GlassOutline _outline = new();
    private SurfaceLayer _layer = SurfaceLayer.Plate;
    private static ShaderMaterial? _glass;   // one shared material for every glass panel

    /// <summary>The corner(s) cut diagonally (HUD panels); none square.</summary>
    public Corners Cut { get; set; } = Corners.TopLeft | Corners.BottomRight;

    /// <summary>How deep each cut runs, in px.</summary>
    public float CutSize { get; set; } = 12f;

    /// <summary>The token layer this panel is on.</summary>
    public SurfaceLayer Layer
    {
        get => _layer;
        set { _layer = value; UpdateLook(); }
    }

    /// <summary>The user's Settings → Advanced "Solid game menus", the per-call toggle: on a solid background it renders the CC0 panel colour instead of the real glass (Design-System.md §1.4).</summary>
    public bool SolidBody
    {
        get => _solidBody;
        set { _solidBody = value; UpdateLook(); }
    }
    private bool _solidBody;

    /// <summary>The colour of the border around the panel.</summary>
    public Color Border
    {
        get => _outline.Colour;
        set { _outline.Colour = value; _outline.QueueRedraw(); }
    }

    /// <summary>The colour of the panel's top edge.</summary>
    public Color TopAccent
    {
        get => _outline.Accent;
        set { _outline.Accent = value; _outline.QueueRedraw(); }
    }

    public SurfaceLook Look { get; private set; } = SurfaceRules.Look(SurfaceLayer.Plate, blurAllowed: false, solidBody: false);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _outline.Surface = this;
        _outline.MouseFilter = MouseFilterEnum.Ignore;
        _outline.SetAnchorsPreset(LayoutPreset.FullRect);
        // Children draw after their parent, so the outline lands on top of the polygon drawn in
        // _Draw.
        AddChild(_outline, forceReadableName: false, InternalMode.Disabled);
        UpdateLook();
        // The cut shape and the outline both depend on Size, so both redraw.
        Resized += () => { QueueRedraw(); _outline.QueueRedraw(); };
    }

    public override void _Notification(int what)
    {
        // A theme change can change the Blur constant and so switch the path.
        if (what == NotificationThemeChanged) UpdateLook();
    }

    // A notched panel has square corner cells the background bleeds through, so it draws its own polygon to clip it.
    public override void _Draw()
    {
        var poly = Chamfer.Shape(Size, Cut, CutSize);
        var uvs = new Vector2[poly.Length];
        var colors = new Color[poly.Length];
        // Clamping to 1 px keeps a zero-sized panel from dividing by zero; UVs span 0 to 1, so
        // (50, 20) on a 100×40 panel maps to (0.5, 0.5).
        var denom = new Vector2(System.Math.Max(1f, Size.X), System.Math.Max(1f, Size.Y));
        var c = Look.Kind == SurfaceKind.Glass ? GamePalette.Text : GamePalette.ToGodot(Look.Fill);
        for (var i = 0; i < poly.Length; i++) { uvs[i] = poly[i] / denom; colors[i] = c; }
        DrawPolygon(poly, colors, uvs);
    }

    // Glass unless the panel sits in the tree under a theme whose Blur item is present and 0.
    private void UpdateLook()
    {
        // Outside the tree, or when the theme lacks Blur, the panel stays glass, so it only turns
        // solid once the theme says Blur is 0.
        var underGlass = !IsInsideTree() || !HasThemeConstant(ThemeKeys.Blur, ThemeKeys.Surface) || GetThemeConstant(ThemeKeys.Blur, ThemeKeys.Surface) != 0;
        Look = SurfaceRules.Look(_layer, underGlass, _solidBody);
        Material = Look.Kind == SurfaceKind.Glass ? GlassMaterial() : null;
        QueueRedraw();
    }

    /// <summary>
    /// Every glass panel shares this one material, and its tint is fixed on first use from the Hud
    /// glass look, so a panel's Layer never changes the glass tint.
    /// </summary>
    private static ShaderMaterial GlassMaterial() => _glass ??= NewMaterial(SurfaceRules.Look(SurfaceLayer.Hud, true, false).Fill);

    private static ShaderMaterial NewMaterial(Rgba tint)
    {
        var material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://shaders/ui/glass.gdshader") ?? throw new System.InvalidOperationException("The glass shader is missing (run the import)."),
        };
        material.SetShaderParameter("tint", GamePalette.ToGodot(tint));
        return material;
    }
}
