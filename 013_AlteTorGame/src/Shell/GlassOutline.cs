using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
///     The drawn edge of a floating group: the colour of where it was picked
///     up, and an accent along its top while it is focused, like the active tab.
/// </summary>
public partial class GlassOutline : Control {
	public Color Colour { get; set; } = GamePalette.Transparent;
	public Color Accent { get; set; } = GamePalette.Transparent;
	public GlassSurface Surface { get; set; }

	public override void _Draw() {
		if (Surface == null) {
			return;
		}

		var corners = Chamfer.Shape(Size, Surface.Cut, Surface.CutSize);

		// The default transparent colour draws no outline.
		if (Colour.A > 0) {
			// Each corner is pulled half a pixel inward, so the line falls on whole pixels.
			var outline = new Vector2[corners.Length + 1];

			for (var i = 0; i < corners.Length; i++) {
				// On a 100×50 panel, corner (0, 0) becomes (0.5, 0.5) and (100, 50) becomes (99.5,
				// 49.5).
				outline[i] = corners[i] + (Size / 2 - corners[i]).Sign() * 0.5f;
			}

			// Repeating the first point closes the loop.
			outline[^1] = outline[0];

			DrawPolyline(outline, Colour, 1, true);
		}

		if (Accent.A > 0) {
			// The chamfer is clipped with the glass, so the accent must not
			// run past where the line along the top stops.
			var cut = System.Math.Min(Surface.CutSize, Size.X / 2);
			var inset = Surface.Cut.HasFlag(Corners.TopLeft) ? cut : 0;
			var outer = Surface.Cut.HasFlag(Corners.TopRight) ? Size.X - cut : Size.X;

			DrawLine(new Vector2(inset, 1), new Vector2(outer, 1), Accent, 2);
		}
	}
}
