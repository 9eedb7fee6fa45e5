/*
 * Fills a side panel for the star-system object its tab addresses. When that object is a galaxy
 * star, the panel shows the star's class and its distances from the galactic centre and from the
 * current system's star. It also adds a note and a button that selects the star and flies to it.
 * Otherwise it shows the current system's star temperature and distance from the centre, then one
 * selectable row per body with moons indented, then an overview button. Row highlighting lives in
 * a RowSelection that Compose creates and that later selection deliveries update.
 */
using System;
using AlteTor.App;
using AlteTor.App.Selection;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Stage.Placeholder;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Universe;
using AlteTor.Workspace;
using Godot;

using Variations = AlteTor.Game.Theme.Variations;
using InputEvent = Godot.InputEvent;

namespace AlteTor.Game.Shell.Panels;

/// <summary>A star system: its star's facts and its bodies.</summary>
public partial class SystemPanel : PanelView
{
	/// <summary>
	/// Set only when Compose builds the current system; for a galaxy star it stays null, so
	/// OnSelectionDelivered skips it through the null-conditional call.
	/// </summary>
	private RowSelection _rows = null!;

	protected override void OnSelectionDelivered(SelectionDelivery delivery)
	{
		// Repaints the row highlights to match the newly delivered selection.
		_rows?.Show(delivery.Selection);
	}

	protected override void Compose()
	{
		var stage = Shell.Stage;
		var target = stage.ObjectOf(Tab.Address);
		// A galaxy-star target returns early, so none of the current system's body rows or the
		// overview button are built.
		if (target is { IsGalaxyStar: true } galaxyTarget)
		{
			ComposeGalaxyStar(stage, galaxyTarget);
			return;
		}
		var system = stage.StarSystem;
		SetHeading(() => L.Panels.System.Title(system.Code), () => L.Stage.Kind.Star);

		var facts = new GridContainer { Columns = 2, MouseFilter = Control.MouseFilterEnum.Pass };
		facts.AddThemeConstantOverride("h_separation", Shell.Spec.Space(16));
		facts.AddThemeConstantOverride("v_separation", Shell.Spec.Space(8));
		// Rounded to whole light years before formatting, so 12345.6 is shown as 12346.
		var fromCentre = Math.Round(GalaxyField.FromCentreLy(system.Star));
		Fact(facts, () => L.Panels.System.Temperature, () => L.Units.Kelvin(Math.Round(system.StarTemperatureK)));
		Fact(facts, () => L.Panels.System.GalaxyPosition, () => L.Units.Ly(fromCentre));
		Body.AddChild(facts);

		var heading = Text(() => L.Panels.System.Bodies, Variations.TextCaption);
		heading.Uppercase = true;
		heading.AddThemeColorOverride("font_color", GamePalette.Accent);
		Body.AddChild(heading);
		var list = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
		list.AddThemeConstantOverride("separation", 2);
		// The rows share this panel's link, and ShareSelection is handed in as the callback for
		// publishing row clicks.
		_rows = new RowSelection(Shell, () => Link, ShareSelection);
		for (var i = 0; i < system.Bodies.Count; i++)
		{
			var row = new StageListRow();
			// Each body's index in system.Bodies becomes its StageObject; moons get indent level 1
			// and all other bodies level 0.
			row.Build(Shell, _rows, new StageObject(i), system.Bodies[i].IsMoon ? 1 : 0);
			_rows.Add(row);
			list.AddChild(row);
		}
		// Sets the initial highlight from the host's current selection for this link, before any
		// delivery arrives.
		_rows.Show(Shell.Host.Selection.Of(Link));
		Body.AddChild(list);

		Body.AddChild(ActionButton(() => L.Stage.Overview, null, stage.Overview, Icon.Overview));
	}

	/// <summary>An unexplored galaxy star: its position and distance from the player's home.</summary>
	private void ComposeGalaxyStar(StageHost stage, StageObject target)
	{
		// An id with no matching star throws instead of composing an empty panel.
		var star = stage.Galaxy.Find(target.GalaxyStar) ?? throw new InvalidOperationException(
			$"No star {target.GalaxyStar}.");
		var code = star.Code;
		var starClass = star.Class.ToString();
		SetHeading(() => L.Panels.System.Title(code),
			() => L.Panels.System.StarClass(starClass));

		var facts = new GridContainer { Columns = 2, MouseFilter = Control.MouseFilterEnum.Pass };
		facts.AddThemeConstantOverride("h_separation", Shell.Spec.Space(16));
		facts.AddThemeConstantOverride("v_separation", Shell.Spec.Space(8));
		var fromCentre = Math.Round(GalaxyField.FromCentreLy(star));
		// Measured from the current system's star, looked up by its galaxy id, to the target star.
		var fromHome = Math.Round(stage.Galaxy.DistanceLy(
			GalaxyField.IdOf(stage.StarSystem.Star), target.GalaxyStar));
		Fact(facts, () => L.Panels.System.GalaxyPosition, () => L.Units.Ly(fromCentre));
		Fact(facts, () => L.Panels.System.FromHome, () => L.Units.Ly(fromHome));
		Body.AddChild(facts);

		Body.AddChild(Note(() => L.Panels.System.Unexplored));
		Body.AddChild(ActionButton(() => L.Panels.Body.Fly, null,
			() =>
			{
				// Selection happens first, then the flight to the same target.
				stage.Select(target);
				stage.FlyTo(target);
			}, Icon.Frame));
	}

	/// <summary>One labelled fact, its value themed directly.</summary>
	private void Fact(GridContainer grid, Func<Msg> name, Func<Msg> value)
	{
		grid.AddChild(Text(name, Variations.TextLabel));
		var text = Text(value, Variations.TextBody);
		text.AddThemeColorOverride("font_color", GamePalette.Text);
		// The weight-500 sans font and text colour apply to the value cell only; the name cell
		// keeps the plain TextLabel look.
		text.AddThemeFontOverride("font", Shell.Host.Fonts.Sans(500));
		grid.AddChild(text);
	}
}
