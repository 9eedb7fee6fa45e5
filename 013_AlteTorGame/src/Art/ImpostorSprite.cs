using AlteTor.Stage.Art;
using AlteTor.Universe;
using Godot;

namespace AlteTor.Game.Art;

/// <summary>
/// An octahedral impostor sheet on a billboard: each frame shows the frame of the sheet baked
/// from the direction the camera now looks from, in the model's own space.
/// </summary>
public partial class ImpostorSprite : Sprite3D
{
    public ImpostorSprite() { }

    public ImpostorSprite(Texture2D sheet, double radius)
    {
        Texture = sheet;
        // A frame covers two bound radii.
        PixelSize = (float)(radius * 2 / ImpostorSheet.FramePixels);
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
        RegionEnabled = true;
        RegionRect = new Rect2(0, 0, ImpostorSheet.FramePixels, ImpostorSheet.FramePixels);
    }

    public override void _Process(double delta)
    {
        if (GetViewport().GetCamera3D() is not { } camera) return;
        var eye = GlobalTransform.AffineInverse() * camera.GlobalPosition;
        if (eye.IsZeroApprox()) return;
        var (column, row) = ImpostorSheet.FrameOf(new Double3(eye.X, eye.Y, eye.Z));
        var (x, y) = ImpostorSheet.FrameOrigin(column, row);
        RegionRect = new Rect2(x, y, ImpostorSheet.FramePixels, ImpostorSheet.FramePixels);
    }
}
