using System;
using System.Collections.Generic;
using System.IO;
using AlteTor.Game.Stage;
using AlteTor.Stage.Art;
using Godot;

namespace AlteTor.Game.Art;

/// <summary>
/// The art on disk: the catalogue of <c>assets/art/visuals.json</c>, the palette of
/// <c>assets/art/palette.json</c>, each asset's model scene and its baked impostor sheet.
/// </summary>
public sealed class ArtLibrary
{
    private const string Folder = "res://assets/art/";

    private readonly Dictionary<string, Material> _materials = new(StringComparer.Ordinal);

    private ArtLibrary(ArtCatalog catalog, ArtPalette palette)
    {
        Catalog = catalog;
        Palette = palette;
    }

    /// <summary>Every asset the art list names.</summary>
    public ArtCatalog Catalog { get; }

    /// <summary>The materials every surface wears.</summary>
    public ArtPalette Palette { get; }

    /// <summary>Reads the catalogue and the palette; a malformed file throws <see cref="FormatException"/>.</summary>
    public static ArtLibrary Load() => new(
        ArtCatalog.Parse(Godot.FileAccess.GetFileAsString(Folder + "visuals.json")),
        ArtPalette.Parse(Godot.FileAccess.GetFileAsString(Folder + "palette.json")));

    /// <summary>The scene file an asset's levels are imported from.</summary>
    public static string ScenePath(ArtAsset asset) => Folder + asset.File;

    /// <summary>Where the impostor sheet of the asset named <paramref name="name"/> is baked to.</summary>
    public static string ImpostorPath(string name) => Folder + "impostors/" + name + ".png";

    /// <summary>The baked impostor sheet; <c>null</c> while none has been baked.</summary>
    public static Texture2D? Impostor(string name)
    {
        var path = ImpostorPath(name);
        if (ResourceLoader.Exists(path)) return GD.Load<Texture2D>(path);
        // A sheet baked since the last import is read as a plain PNG.
        var file = ProjectSettings.GlobalizePath(path);
        return File.Exists(file) ? ImageTexture.CreateFromImage(Image.LoadFromFile(file)) : null;
    }

    /// <summary>
    /// The asset's levels of detail, the <c>name_lodN</c> meshes of its scene, each surface
    /// dressed in the palette material its import names, so none keeps the import's look.
    /// </summary>
    public ArtModel Model(string name)
    {
        var asset = Catalog.Find(name) ?? throw new ArgumentException($"{name} is not in the art list", nameof(name));
        var scene = GD.Load<PackedScene>(ScenePath(asset)).Instantiate();
        try
        {
            var levels = new Mesh[ArtCatalog.LevelCount];
            for (var level = 0; level < levels.Length; level++)
            {
                var node = scene.FindChild(ArtCatalog.LevelNode(name, level)) as MeshInstance3D
                    ?? throw new FormatException($"{ScenePath(asset)} has no {ArtCatalog.LevelNode(name, level)}");
                var mesh = node.Mesh;
                for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                {
                    // A surface whose material the palette lacks keeps it, for the self-test to name.
                    if (mesh.SurfaceGetMaterial(surface) is { } imported
                        && Palette.Materials.TryGetValue(imported.ResourceName, out var material))
                        mesh.SurfaceSetMaterial(surface, Dress(material));
                }

                levels[level] = mesh;
            }

            return new ArtModel(asset, levels);
        }
        finally
        {
            scene.Free();
        }
    }

    private Material Dress(ArtMaterial material)
    {
        if (_materials.TryGetValue(material.Name, out var made)) return made;
        var standard = new StandardMaterial3D
        {
            ResourceName = material.Name,
            AlbedoColor = material.Color.ToGodot(),
            Metallic = (float)material.Metallic,
            Roughness = (float)material.Roughness,
            EmissionEnabled = material.Emissive,
            Emission = (material.Glow ?? material.Color).ToGodot(),
        };
        _materials[material.Name] = standard;
        return standard;
    }
}
