/*
 * Bakes impostor sheets for the selected catalog assets, one sheet per asset and one view per tick
 * cycle. _Ready checks for a window, checks the requested names, picks the assets, carries over
 * stamp entries and builds an offscreen 64x64 scene, then NextAsset starts the first asset.
 * _Process counts down _wait, copies each rendered view into _sheet and calls Aim for the next
 * view; after the 64th view SaveTheSheet writes the PNG and records the scene hash. NextAsset
 * writes the stamp once the last asset is done, then quits with code 0.
 */
using AlteTor.Stage.Art;
using AlteTor.Universe;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlteTor.Game.Art;

/// <summary>
/// The offline octahedral impostor bake: each listed model is shot by 64
/// cameras into 64 px frames tiled 8x8 on a 512 px sheet, saved as PNG,
/// with the model hash behind every sheet written to a stamp file.
/// </summary>
public partial class ImpostorBaker : Node
{
    /// <summary>
    /// The number of _Process calls after Aim before the view is read: Aim sets _wait to 2, the
    /// next call drops it to 1 and returns, and the one after reaches 0 and captures.
    /// </summary>
    private const int FramesPerView = 2;

    /// <summary>Written after the last sheet: the model hash each sheet
    /// was baked from.</summary>
    private static readonly string StampPath = "res://assets/art/impostors.json";
    /// <summary>
    /// An empty list means every catalog asset is baked.
    /// </summary>
    private readonly IReadOnlyList<string> _requested;
    /// <summary>
    /// The assets to bake, in catalog order; _current indexes into it.
    /// </summary>
    private readonly List<ArtAsset> _assets = [];
    /// <summary>Model hash per sheet: a narrowed bake carries over the
    /// entries it did not redo, so it cannot drop the rest.</summary>
    private readonly SortedDictionary<string, string> _sources =
        new(StringComparer.Ordinal);
    /// <summary>
    /// These are set in _Ready; _Process does nothing until _sheet exists.
    /// </summary>
    private AppHost _host = null!;
    private ArtLibrary _library = null!;
    private SubViewport _viewport = null!;
    private Camera3D _camera = null!;
    private MeshInstance3D _model = null!;
    /// <summary>
    /// Null means no sheet is being baked, so _Process stays idle.
    /// </summary>
    private Image _sheet;
    /// <summary>
    /// Starts at -1 so that the pre-increment in NextAsset selects index 0.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// View index from 0 to 63: column _frame % 8, row _frame / 8; view 19 is column 3, row 2.
    /// </summary>
    private int _frame;
    private int _wait;

    /// <summary>
    /// Bakes the whole catalog.
    /// </summary>
    public ImpostorBaker() : this([])
    {
    }

    public ImpostorBaker(IReadOnlyList<string> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        _requested = assets;
        Name = nameof(ImpostorBaker);
    }

    public override void _Ready()
    {
        _host = AppHost.Of(this);
        // Quits with code 1 before any scene is built, which leaves _sheet null.
        if (DisplayServer.GetName() == "headless")
        {
            GD.PushError("[bake-impostors] headless runs draw nothing: " +
                "run with a window");
            _host.Quit(1);
            return;
        }

        _library = ArtLibrary.Load();
        // A single unknown name fails the run before any sheet is written.
        var unknown = _requested.Where(n => _library.Catalog.Find(n) == null)
            .ToList();
        if (unknown.Count > 0)
        {
            GD.PushError("[bake-impostors] not in the art list: " +
                string.Join(", ", unknown) + " (assets/art/visuals.json)");
            _host.Quit(1);
            return;
        }

        // Selection keeps catalog order, so a name requested twice is still baked once.
        _assets.AddRange(_library.Catalog.Assets.Where(asset =>
            _requested.Count == 0 || _requested.Contains(asset.Name)));
        // Must run after the library loads, because it looks names up in the catalog.
        KeepTheSheetsLeftAlone();
        // The 64x64 size matches the blit rectangle; the transparent background gives alpha around
        // the model.
        _viewport = new SubViewport
        {
            Size = new Vector2I(64, 64),
            OwnWorld3D = true,
            TransparentBg = true,
            Msaa3D = Viewport.Msaa.Msaa8X,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        _viewport.AddChild(new WorldEnvironment { Environment = ArtStage.Environment() });
        _camera = new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            Current = true
        };
        ArtStage.Light(_camera);
        _viewport.AddChild(_camera);
        _model = new MeshInstance3D();
        _viewport.AddChild(_model);
        AddChild(_viewport);
        // With no assets, this writes the stamp at once and exits with 0.
        NextAsset();
    }

    public override void _Process(double delta)
    {
        if (_sheet == null || --_wait > 0)
        {
            return;
        }

        using var frame = _viewport.GetTexture().GetImage();
        // Converted to match the sheet's Rgba8 format before blitting.
        frame.Convert(Image.Format.Rgba8);
        var (x, y) = ImpostorSheet.FrameOrigin(_frame % 8, _frame / 8);
        _sheet.BlitRect(frame, new Rect2I(0, 0, 64, 64), new Vector2I(x, y));
        if (++_frame < 64)
        {
            Aim();
            return;
        }

        SaveTheSheet();
    }

    /// <summary>A narrowed bake keeps the stamp entries of every listed
    /// asset it did not ask about, so the sheets it skipped stay
    /// stamped.</summary>
    private void KeepTheSheetsLeftAlone()
    {
        var path = ProjectSettings.GlobalizePath(StampPath);
        // A full bake rebakes every asset, so it has nothing to carry over.
        if (_requested.Count == 0 || !File.Exists(path))
        {
            return;
        }

        foreach (var (name, source) in ImpostorStamp.Parse(File.ReadAllText(path)))
        {
            // Names dropped from the catalog are left out; requested names get stamped again when
            // their sheets are saved.
            if (!_requested.Contains(name) && _library.Catalog.Find(name) != null)
            {
                _sources[name] = source;
            }
        }
    }

    private void SaveTheSheet()
    {
        var asset = _assets[_current];
        var dst = ProjectSettings.GlobalizePath(ArtLibrary.ImpostorPath(asset.Name));
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        var error = _sheet.SavePng(dst);
        // On failure the run stops here, and the stamp file is not rewritten.
        if (error != Error.Ok)
        {
            GD.PushError($"[bake-impostors] {asset.Name}: could not write {dst}" +
                $" ({error})");
            _host.Quit(1);
            SetProcess(false);
            return;
        }

        // The hash is recorded only after the PNG was saved.
        _sources[asset.Name] = Godot.FileAccess.GetSha256(ArtLibrary.ScenePath(asset));
        GD.Print($"[bake-impostors] {asset.Name}: {dst}");
        NextAsset();
    }

    private void NextAsset()
    {
        _sheet?.Dispose();
        _sheet = null;
        if (++_current >= _assets.Count)
        {
            var path = ProjectSettings.GlobalizePath(StampPath);
            File.WriteAllText(path, ImpostorStamp.Write(_sources));
            GD.Print($"[bake-impostors] baked {_assets.Count} sheets; stamp {path}");
            _host.Quit(0);
            SetProcess(false);
            return;
        }

        // Bakes the first entry of the model's Levels.
        _model.Mesh = _library.Model(_assets[_current].Name).Levels[0];
        // 512 = 8 views × 64 px per side.
        _sheet = Image.CreateEmpty(512, 512, false, Image.Format.Rgba8);
        _frame = 0;
        Aim();
    }

    private void Aim()
    {
        var camera = ImpostorSheet.Camera(_frame % 8, _frame / 8,
            _assets[_current].Radius);
        _camera.Size = (float)camera.Size;
        _camera.Near = (float)camera.Near;
        _camera.Far = (float)camera.Far;
        // A Godot camera looks down its local -Z axis, so the view direction is Up × Right.
        _camera.Transform = new Transform3D(new Basis(ToGodot(camera.Right),
            ToGodot(camera.Up), ToGodot(Double3.Cross(camera.Right, camera.Up))),
            ToGodot(camera.Position));
        _wait = FramesPerView;
    }

    private static Vector3 ToGodot(Double3 v) => new(
        (float)v.X, (float)v.Y, (float)v.Z);
}
