using System;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// How a popup meets the point that opened it: the menu opens just above that point, a small
/// scaled gap away, so it does not land directly under the pointer.
/// </summary>
public static class MenuPlacement
{
	/// <summary>
	/// Opens the menu at the point, then moves it up so its bottom edge sits a small gap above that
	/// point.
	/// </summary>
	public static void PopupAbove(PopupMenu menu, Vector2 screenPosition)
	{
		ArgumentNullException.ThrowIfNull(menu);
		var anchor = new Vector2I((int)screenPosition.X, (int)screenPosition.Y);
		// Shown first with a zero-size rect, so the menu's own height is known before it is moved.
		menu.Popup(new Rect2I(anchor, Vector2I.Zero));
		// Gap scales with the menu, e.g. a scale of 1.5 gives a 6 pixel gap.
		var gap = Mathf.RoundToInt(4 * menu.ContentScaleFactor);
		menu.Position = new Vector2I(anchor.X, anchor.Y - menu.Size.Y - gap);
	}
}
