// Stand-in for Godot 4.5 API that GodotSharp 4.4.1 lacks: DpiTexture.CreateFromString, on 4.4.1's own
// ImageTexture. The SVG is rasterised once with Image.LoadSvgFromString at the scale asked for; unlike
// 4.5's texture it is not drawn again when the viewport's oversampling changes. The file's name is not
// the class's, so Godot's generators give the engine class no script path: the file lies outside res://.
namespace Godot;

/// <summary>A texture drawn from SVG markup.</summary>
public partial class DpiTexture : ImageTexture
{
    /// <summary>
    /// The SVG <paramref name="source"/> drawn at <paramref name="scale"/> (1 is the SVG's own size), its colours'
    /// saturation multiplied by <paramref name="saturation"/>. Markup that does not draw gives an empty texture
    /// (width 0).
    /// </summary>
    public static DpiTexture CreateFromString(string source, float scale = 1f, float saturation = 1f)
    {
        var texture = new DpiTexture();
        using var image = new Image();
        if (image.LoadSvgFromString(source, scale) != Error.Ok)
        {
            return texture;
        }

        if (saturation != 1f)
        {
            image.AdjustBcs(1f, 1f, saturation);
        }

        texture.SetImage(image);
        return texture;
    }
}
