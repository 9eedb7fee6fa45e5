/*
 * Builds a scrollable review grid of 3D previews, one five-cell row per catalog asset: its name
 * (with a provisional caption when flagged), three detail levels with triangle counts, and an
 * impostor or a caption saying there is none. Each preview is its own SubViewport with a private
 * world, the shared environment, a camera framed from the asset radius and a pivot recorded in
 * _turning. Without a capture path, _Process spins every pivot. With one, the pivots stay still,
 * frames are counted, and on frame 30 the window image is written as PNG before the host quits
 * with 0 or 1. _Ready sets _host, which _Process needs, so it must run first.
 */
namespace AlteTor.Game.Art;

using System;
using System.Collections.Generic;
using System.Globalization;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage.Art;
using Godot;

/// <summary>
/// The art review screen. It draws NOTHING on a headless runner - the Godot
/// headless renderer has no GPU color buffer, so every viewport stays black.
/// Run it with a window, and pass a path to write the frame as PNG.
/// </summary>
public partial class ArtViewer : Control
{
    // The camera looks BACK along -X toward the asset at the origin, up and to
    // the side, so it sees the front, the back and the top of every model.
    private static readonly Vector3 ViewDirection = new Vector3(1.0f, 0.55f, 1.3f).Normalized();

    /// <summary>
    /// Minimum size of each preview container; with Stretch on, its SubViewport renders at this
    /// size.
    /// </summary>
    private const float CellWidth = 230;
    private const float CellHeight = 170;
    /// <summary>
    /// In degrees, and used both for the camera lens and for Framing, so the computed distance
    /// matches the lens.
    /// </summary>
    private const float FieldOfView = 30;

    // A slow continuous turn, so the review sees every face.
    private const double TurnRadiansPerSecond = 0.35;

    // The frame the PNG is taken at: late enough that the renderer has drawn.
    private const int CaptureFrame = 30;

    /// <summary>
    /// Null means interactive mode; set only in the constructor.
    /// </summary>
    private readonly string? _capture;
    /// <summary>
    /// Filled by Cell, one pivot per preview.
    /// </summary>
    private readonly List<Node3D> _turning = new();

    private AppHost _host = null!;
    private Godot.Environment _environment = null!;
    /// <summary>
    /// Counted only in capture mode.
    /// </summary>
    private int _frames;

    /// <summary>Godot instances the screen; a path after the scene writes the frame.</summary>
    public ArtViewer()
        : this(string.Empty)
    {
    }

    /// <summary>
    /// An empty string maps to null (interactive mode), while a null argument throws.
    /// </summary>
    public ArtViewer(string capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        _capture = capture.Length > 0 ? capture : null;
        Name = nameof(ArtViewer);
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _host = AppHost.Of(this);
        _environment = ArtStage.Environment();
        var spec = ThemeSpec.For(_host.ThemeOptions);

        var backdrop = new ColorRect { Color = GamePalette.Background, MouseFilter = MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var scroll = new ScrollContainer();
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "top", "right", "bottom" })
        {
            margin.AddThemeConstantOverride($"margin_{side}", spec.Space(24));
        }

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", spec.Space(16));
        column.AddChild(KitText.Make(TextStyle.Display, () => UiText.From(L.Art.Viewer.Title)));

        // Five columns match the five children AddRow always adds, so every asset fills exactly
        // one row.
        var grid = new GridContainer { Columns = 5 };
        grid.AddThemeConstantOverride("h_separation", spec.Space(12));
        grid.AddThemeConstantOverride("v_separation", spec.Space(16));

        var library = ArtLibrary.Load();
        foreach (var asset in library.Catalog.Assets)
        {
            AddRow(grid, library.Model(asset.Name));
        }

        column.AddChild(grid);
        margin.AddChild(column);
        scroll.AddChild(margin);
        AddChild(scroll);
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        if (_capture is null)
        {
            foreach (var content in _turning)
            {
                // At 60 fps, delta is about 0.0167, giving about 0.0058 rad per frame, or a full
                // turn in about 18 s (2π / 0.35).
                content.RotateY((float)(delta * TurnRadiansPerSecond));
            }

            return;
        }

        // Pre-increment makes the first frame 1. The counter keeps rising past 30, so the capture
        // branch runs only once.
        if (++_frames != CaptureFrame)
        {
            return;
        }

        // Checked before reading the texture, because a headless image would only be black.
        if (DisplayServer.GetName() == "headless")
        {
            GD.PushError("[art] headless runs draw nothing: run with a window");
            _host.Quit(1);
            return;
        }

        // The root viewport's image, which holds every preview as drawn into the grid.
        using var image = GetViewport().GetTexture().GetImage();
        var error = image.SavePng(_capture);
        if (error != Error.Ok)
        {
            GD.PushError($"[art] could not write {_capture} ({error})");
            _host.Quit(1);
            return;
        }

        GD.Print($"[art] {_capture}");
        _host.Quit(0);
    }

    private void AddRow(GridContainer grid, ArtModel model)
    {
        var asset = model.Asset;
        var name = new VBoxContainer { CustomMinimumSize = new Vector2(96, 0) };
        name.AddChild(KitText.Make(TextStyle.Title, () => UiText.Verbatim(asset.Name)));
        if (asset.Provisional)
        {
            name.AddChild(KitText.Make(TextStyle.Caption, () => UiText.From(L.Art.Viewer.Provisional)));
        }

        grid.AddChild(name);

        // model.Levels must hold at least three meshes, or the indexing throws.
        for (var level = 0; level < 3; level++)
        {
            // Invariant culture keeps the digit independent of locale. The label and the triangle
            // count are computed once and captured by the caption lambda.
            var label = level.ToString(CultureInfo.InvariantCulture);
            var triangles = ArtModel.Triangles(model.Levels[level]);
            grid.AddChild(Cell(
                new MeshInstance3D { Mesh = model.Levels[level] },
                asset.Radius,
                () => UiText.From(L.Art.Viewer.Level(label, triangles))));
        }

        // When there is no impostor, a caption still fills the fifth column, keeping the row five
        // wide.
        var impostor = ArtLibrary.Impostor(asset.Name);
        grid.AddChild(impostor is not null
            ? Cell(ArtStage.Impostor(impostor, asset.Radius), asset.Radius, () => UiText.From(L.Art.Viewer.Impostor(64)))
            : KitText.Make(TextStyle.Caption, () => UiText.From(L.Art.Viewer.NoImpostor)));
    }

    private Control Cell(Node3D content, double radius, Func<UiText> caption)
    {
        // OwnWorld3D keeps each cell's model, light and environment out of every other cell.
        var scene = new SubViewport { OwnWorld3D = true, TransparentBg = true, Msaa3D = Viewport.Msaa.Msaa4X };
        scene.AddChild(new WorldEnvironment { Environment = _environment });

        var pivot = new Node3D();
        pivot.AddChild(content);
        scene.AddChild(pivot);
        // The pivot is rotated rather than the content, so the content's own transform stays
        // untouched.
        _turning.Add(pivot);

        var (distance, near, far) = ArtStudio.Framing(radius, FieldOfView);
        // The camera sits at ViewDirection × distance and faces along -ViewDirection, toward the
        // asset at the origin.
        var camera = new Camera3D
        {
            Fov = FieldOfView,
            Near = (float)near,
            Far = (float)far,
            Transform = new Transform3D(Basis.LookingAt(-ViewDirection, Vector3.Up), ViewDirection * (float)distance),
        };
        ArtStage.Light(camera);
        scene.AddChild(camera);

        var viewport = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(CellWidth, CellHeight) };
        viewport.AddChild(scene);

        var cell = new VBoxContainer();
        cell.AddChild(viewport);
        cell.AddChild(KitText.Make(TextStyle.Caption, caption));
        return cell;
    }
}
