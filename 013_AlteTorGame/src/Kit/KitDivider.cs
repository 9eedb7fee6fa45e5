using Godot;

namespace AlteTor.Game.Kit;

/// <summary>The one-pixel divider lines: a horizontal rule and a vertical rule between two rows or edges.</summary>
public static class KitDivider
{
	/// <summary>
	/// Ignore the mouse so clicks reach the controls beneath the line.
	/// </summary>
	public static HSeparator Horizontal() => new() { MouseFilter = Control.MouseFilterEnum.Ignore };
	public static VSeparator Vertical() => new() { MouseFilter = Control.MouseFilterEnum.Ignore };
}
