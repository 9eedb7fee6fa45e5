/*
 * Draws a fixed-size tile that ignores the mouse, so clicks pass through it. Build sizes the tile,
 * then tints a 24-pixel icon in the accent colour and insets it by the padding. _Draw fills a
 * chamfered outline with a faint accent and traces its edge in a stronger one.
 */
namespace AlteTor.Game.Shell.Panels;

using System.Collections.Generic;
using AlteTor.Game.Theme;
using Godot;

/// <summary>A chamfered tile holding one icon: a quiet badge, not a button.</summary>
public partial class IconTile : Control
{
    private const float TileSize = 52f;
    private const float Padding = 14f;
    private readonly TextureRect _icon = new();

    public void Build(ShellContext shell, AlteTor.Game.Theme.Icon icon)
    {
        Name = "IconTile";
        CustomMinimumSize = new Vector2(TileSize, TileSize);
        MouseFilter = MouseFilterEnum.Ignore;

        _icon.Texture = Icons.Get(icon, 24);
        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.SelfModulate = GamePalette.Accent;
        // The 14 padding on each side of the 24-pixel icon adds up to 14 + 24 + 14 = 52, the tile
        // size, so the icon sits centred.
        _icon.Position = new Vector2(Padding, Padding);
        _icon.Size = new Vector2(24f, 24f);
        _icon.MouseFilter = MouseFilterEnum.Ignore;

        AddChild(_icon);
    }

    public override void _Draw()
    {
        Vector2[] outline = Chamfer.Shape(Size, Corners.TopLeft | Corners.BottomRight, 12f);
        DrawColoredPolygon(outline, GamePalette.WithAlpha(GamePalette.Accent, 0.12f));

        Vector2[] frame = new Vector2[outline.Length + 1];
        outline.CopyTo(frame, 0);
        // Repeating the first point closes the outline, so DrawPolyline also draws the edge from
        // the last corner back to the first.
        frame[^1] = outline[0];
        DrawPolyline(frame, GamePalette.WithAlpha(GamePalette.Accent, 0.45f), 1f, true);
    }
}
