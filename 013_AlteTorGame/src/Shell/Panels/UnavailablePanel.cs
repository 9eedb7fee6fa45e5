using AlteTor.Localization;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// An object that carries no detail for the player: only a title and a note are shown.
/// </summary>
public partial class UnavailablePanel : PanelView
{
	protected override void Compose()
	{
		// Only an icon, title and note are shown, and no other controls are added.
		var empty = new EmptyState();
		empty.Build(Shell, Icon.Unavailable, () => L.Panels.Unavailable.Title, () => L.Panels.Unavailable.Body);
		Body.AddChild(empty);
	}
}
