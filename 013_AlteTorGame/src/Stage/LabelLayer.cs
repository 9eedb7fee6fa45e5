/*
 * Draws name plates, leader lines and selection reticles over the stage. Build connects the layer
 * to a StageHost and AppHost, caches fonts and font sizes, and subscribes to render, selection and
 * locale events so each one queues a redraw; the handlers are removed when the node leaves the
 * tree. _Draw rebuilds the obstacle list from Obstacles and the visible Plates and restarts the
 * placement. It then draws reticles, labels the primary selection, and labels the other visible
 * projections after it. Measured text sizes are cached by string and cleared when the locale
 * changes.
 */
using System;
using System.Collections.Generic;
using AlteTor.App;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Stage;

public partial class LabelLayer : Control
{
    /// <summary>
    /// Horizontal padding inside a plate, added on both sides, so a plate is 14 px wider than its
    /// widest text line.
    /// </summary>
    private const float PlatePadX = 7f;
    /// <summary>
    /// Vertical padding above the first text line and below the last.
    /// </summary>
    private const float PlatePadY = 3f;

    private StageHost? _stage;
    private Font? _mono;
    private Font? _sans;
    private int _monoSize;
    private int _sansSize;

    private readonly LabelPlacement _placement = new();
    private readonly List<ViewRect> _obstacles = new();
    /// <summary>
    /// Text measurements keyed by the string alone, with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Vector2> _sizes = new(StringComparer.Ordinal);

    public IReadOnlyList<LogicalRect> Obstacles { get; set; } = Array.Empty<LogicalRect>();
    public IReadOnlyList<Control> Plates { get; set; } = Array.Empty<Control>();
    /// <summary>
    /// The plate rectangles the placement produced during the last draw.
    /// </summary>
    public IReadOnlyList<ViewRect> LabelPlates => _placement.Placed;

    /// <summary>
    /// The objects that got a label in the last draw.
    /// </summary>
    public List<StageObject> Labelled { get; } = new();

    private AlteTor.Localization.Localizer? _localizer;

    /// <summary>
    /// Must run before the first draw, because _Draw dereferences _stage with a null-forgiving
    /// operator.
    /// </summary>
    public void Build(StageHost stage, AppHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _stage = stage;
        _localizer = host.Localizer;
        Name = "Labels";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        _mono = host.Fonts.Mono(400);
        _sans = host.Fonts.Sans(500);
        var spec = ThemeSpec.For(host.ThemeOptions);
        _monoSize = spec.FontSize(TextStyle.Mono);
        _sansSize = spec.FontSize(TextStyle.Label);
        stage.Rendered += QueueRedraw;
        stage.SelectionChanged += QueueRedraw;
        _localizer.LocaleChanged += OnLocale;
        // Unsubscribing on exit stops the stage and localizer from calling QueueRedraw on a node
        // that has left the tree.
        TreeExiting += () =>
        {
            stage.Rendered -= QueueRedraw;
            stage.SelectionChanged -= QueueRedraw;
            _localizer.LocaleChanged -= OnLocale;
        };
    }

    public override void _Draw()
    {
        _obstacles.Clear();
        foreach (var rect in Obstacles)
            _obstacles.Add(ViewRects.ToView(rect));
        // Plate rectangles are global, so they are shifted by this layer's global origin into its
        // local space.
        var origin = GetGlobalRect().Position;
        foreach (var plate in Plates)
        {
            if (plate.IsVisibleInTree())
                _obstacles.Add(ViewRects.ToView(plate.GetGlobalRect(), origin));
        }
        // Placement restarts on every draw, bounded by the layer's full size and avoiding the
        // collected obstacles.
        _placement.Start(new ViewRect(0, 0, Size.X, Size.Y), _obstacles);
        Labelled.Clear();

        var projections = _stage!.Projections;
        var system = _stage.StarSystem;
        float viewHeight = Size.Y;
        var selection = _stage.Selection;

        // Reticles around every selected object — several stars at galaxy zoom. The secondary
        // ones are labelled later like any other object; the primary is labelled first.
        foreach (var member in _stage.Selected)
        {
            // The primary selection is skipped here so it gets the primary-styled reticle below.
            if (member == selection)
                continue;
            if (_stage.ProjectionOf(member) is { } secondary)
                DrawReticle(secondary, primary: false);
        }

        if (selection is { } sel && _stage.ProjectionOf(sel) is { } focused)
        {
            DrawReticle(focused, primary: true);
            TryLabel(focused, primary: true);
        }

        // Objects that fill much of the view and moons crowding their parent get no label.
        foreach (var projection in projections)
        {
            if (!projection.Visible)
                continue;
            if (projection.Object == selection)
                continue;
            // For example, with a 600 px tall view, any projection whose radius exceeds 108 px is
            // skipped.
            if (projection.RadiusPx > viewHeight * 0.18f)
                continue;
            if (projection.Object.IsBody
                && system.Bodies[projection.Object.Index] is { IsMoon: true } moon
                && !ApartFromParent(projection, moon))
                    continue;
            TryLabel(projection, primary: false);
        }
    }

    private void OnLocale()
    {
        // Translated strings change with the locale, so the old measurements no longer apply.
        _sizes.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// A moon is labelled only while it stands clear of its parent, more than 36 px beyond the
    /// parent's radius.
    /// </summary>
    private bool ApartFromParent(StageProjection moon, PlaceholderBody body)
    {
        var parent = _stage!.ProjectionOf(new StageObject(body.Parent));
        // If the parent has no projection, nothing crowds the moon, so it is labelled.
        if (parent is not { } p)
            return true;
        // For example, with a parent radius of 20 px, a moon 50 px away fails because 50 is not
        // greater than 56, so it gets no label.
        return moon.Position.DistanceTo(p.Position) > p.RadiusPx + 36f;
    }

    private void TryLabel(StageProjection projection, bool primary)
    {
        bool core = projection.Object.IsCore;
        string name = core
            ? _localizer!.Text(L.Stage.GalaxyLevel.Core)
            : _stage!.CodeOf(projection.Object);

        // The core reads as a title (sans, accent); other objects show their code.
        var font = core ? _sans! : _mono!;
        int size = core ? _sansSize : _monoSize;
        var nameSize = Measure(font, name, size);

        // The kind line is for the focused object; other labels are names only.
        string? kindText = null;
        var kindSize = Vector2.Zero;
        if (primary)
        {
            kindText = _localizer!.Text(KindOf(projection.Object));
            kindSize = Measure(_sans!, kindText, _sansSize);
        }

        float width = Math.Max(nameSize.X, kindSize.X) + PlatePadX * 2;
        float nameBand = nameSize.Y;
        float height = nameBand + (kindText == null ? 0f : kindSize.Y) + PlatePadY * 2;

        var rect = _placement.Place(projection.Position.X, projection.Position.Y,
            projection.RadiusPx, width, height);
        // When the placement finds no free spot, the object is drawn without a plate and is not
        // added to Labelled.
        if (rect is not { } fit)
            return;
        var placed = new Rect2((float)fit.X, (float)fit.Y, (float)fit.Width, (float)fit.Height);

        Labelled.Add(projection.Object);

        // The plate: surface fill, a hairline border and a leader line to the object.
        var plate = Chamfer.Shape(placed.Size, Corners.TopLeft, 6f);
        // The chamfered shape is built at the origin and then moved to the plate's position.
        for (int i = 0; i < plate.Length; i++)
            plate[i] += placed.Position;
        DrawColoredPolygon(plate, GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 0.94f));
        var outline = new Vector2[plate.Length + 1];
        plate.CopyTo(outline, 0);
        // The first point is repeated so the polyline closes the outline.
        outline[^1] = plate[0];
        DrawPolyline(outline,
            primary ? GamePalette.WithAlpha(GamePalette.Accent, 0.8f) : GamePalette.LineStrong,
            1f, true);

        // Positive when the plate sits to the right of the object, which decides the edge the
        // leader starts from.
        int side = placed.Position.X >= projection.Position.X ? 1 : -1;
        var leaderFrom = projection.Position
                       + new Vector2(side * ((float)Math.Max(projection.RadiusPx, 3f) + 2f), 0f);
        // The leader ends at the plate's near vertical edge, at the object's height.
        var leaderTo = new Vector2(side > 0 ? placed.Position.X : placed.End.X, projection.Position.Y);
        DrawLine(leaderFrom, leaderTo,
            primary ? GamePalette.Accent : GamePalette.LineStrong, 1f, true);

        // The text baseline sits the top padding plus the font ascent below the plate's top.
        var text = placed.Position + new Vector2(PlatePadX, PlatePadY + font.GetAscent(size));
        DrawString(font, text, name, HorizontalAlignment.Left, -1, size,
            core ? GamePalette.Accent : GamePalette.Text);
        if (kindText != null)
        {
            // The kind line sits one name-line height below the name's baseline.
            var kindOrigin = text + new Vector2(0, nameBand);
            DrawString(_sans!, kindOrigin, kindText, HorizontalAlignment.Left, -1, _sansSize,
                GamePalette.TextSecondary);
        }
    }

    private void DrawReticle(StageProjection projection, bool primary)
    {
        // For example, an object with a 2 px radius gets r = max(9, 12) = 12 and tick length k =
        // min(5.4, 12) = 5.4.
        float r = Math.Max(projection.RadiusPx + 7f, 12f);
        var c = projection.Position;
        float k = Math.Min(r * 0.45f, 12f);
        var color = primary ? GamePalette.Accent : GamePalette.WithAlpha(GamePalette.Accent, 0.6f);
        // At each corner of the square, two ticks point back toward the object, one along x and
        // one along y.
        foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
        {
            var corner = c + new Vector2(sx * r, sy * r);
            DrawLine(corner, corner - new Vector2(sx * k, 0),
                color, 1.5f, true);
            DrawLine(corner, corner - new Vector2(0, sy * k),
                color, 1.5f, true);
        }
    }

    private Msg KindOf(StageObject target)
    {
        // Every object that is not a body, including galaxy stars and the core, reads as a star.
        if (!target.IsBody)
            return L.Stage.Kind.Star;
        return StageText.KindOf(_stage!.StarSystem.Bodies[target.Index]);
    }

    private Vector2 Measure(Font font, string text, int size)
    {
        // A cache hit skips measuring, even when the font or size differs from the cached call.
        if (_sizes.TryGetValue(text, out var cached))
            return cached;
        cached = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        _sizes[text] = cached;
        return cached;
    }
}
