using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Game cost transparency: this month's accounting and where the operating cost goes.</summary>
public partial class TransparencyPanel : PanelView
{
	public MonthlySummaryView View { get; private set; } = null!;

	protected override void Compose()
	{
		// Every Compose builds a new summary view, and View is exposed as whichever was built
		// last.
		View = new MonthlySummaryView(Shell, Shell.Host.Transparency, Shell.Host.Reactor);
		Body.AddChild(View);
	}
}
