/*
 * Builds a detail panel for one star-system body, found by looking up the tab's address on the
 * stage. If the address does not resolve to a body, the panel shows an unavailable message and
 * stops. Otherwise it fills a two-column grid of name/value facts, then adds a pending note and an
 * action row. The Keep button appears only on preview tabs.
 */
using System;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage.Placeholder;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class BodyPanel : PanelView
{
    public Button? KeepButton { get; private set; }

    protected override void Compose()
    {
        StageHost stage = Shell.Stage;
        // The pattern needs a non-null object whose IsBody is true, and its Index then points into
        // the star system's Bodies list.
        if (stage.ObjectOf(Tab.Address) is not { IsBody: true } target)
        {
            Body.AddChild(Text(() => L.Panels.Unavailable.Body, Variations.TextBody, true));
            return;
        }

        PlaceholderSystem system = stage.StarSystem;
        PlaceholderBody body = system.Bodies[target.Index];

        SetHeading(() => L.Panels.Body.Title(body.Code), () => StageText.KindOf(body));
        GridContainer rows = new()
        {
            Columns = 2,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        rows.AddThemeConstantOverride("h_separation", Shell.Spec.Space(16));
        rows.AddThemeConstantOverride("v_separation", Shell.Spec.Space(8));
        Fact(rows, () => L.Panels.Body.Radius, () => StageText.Radius(body.RadiusM));
        Fact(rows, () => L.Panels.Body.Orbit, () => StageText.Orbit(body));
        Fact(rows, () => L.Panels.Body.Year, () => StageText.Period(body.PeriodSeconds));
        // DayHours is turned into seconds so one period formatter serves both year and day; for
        // example, 24 hours becomes 86400 seconds.
        Fact(rows, () => L.Panels.Body.Day, () => StageText.Period(body.DayHours * 3600d));

        // A moon names the body at its Parent index; any other body names the star system's own
        // code.
        string parent = body.IsMoon ? system.Bodies[body.Parent].Code : system.Code;
        Fact(rows, () => L.Panels.Body.Orbits, () => L.Panels.Body.Title(parent), mono: true);
        Body.AddChild(rows);

        Body.AddChild(Note(() => L.Panels.Body.Pending));

        HBoxContainer actions = new() { MouseFilter = Control.MouseFilterEnum.Pass };
        actions.AddThemeConstantOverride("separation", Shell.Spec.Space(8));
        actions.AddChild(ActionButton(() => L.Panels.Body.Fly, null, () => Fly(target), Icon.Frame));
        if (Tab.Preview)
        {
            KeepButton = ActionButton(() => L.Tab.Keep, Variations.ButtonGhost, Keep, Icon.Pin);
            actions.AddChild(KeepButton);
        }

        Body.AddChild(actions);
    }

    private void Fly(StageObject target)
    {
        // Selecting first means the target is the current selection when the flight starts.
        Shell.Stage.Select(target);
        Shell.Stage.FlyTo(target);
    }

    private void Keep()
    {
        Shell.Layout.KeepPreview(Tab.Id);
        // Hiding the button after keeping the preview means it cannot be pressed again from this
        // panel.
        if (KeepButton is not null) KeepButton.Visible = false;
    }

    /// <summary>
    /// Each call adds two cells, name then value, so it fills exactly one row of the two-column
    /// grid.
    /// </summary>
    private void Fact(GridContainer grid, Func<Msg> name, Func<Msg> value, bool mono = false)
    {
        grid.AddChild(Text(name, Variations.TextLabel, false));
        Label shown = Text(value, mono ? Variations.TextMono : Variations.TextBody, false);
        shown.AddThemeColorOverride("font_color", GamePalette.Text);
        // Mono values keep the monospace variation's font, and all other values get a sans font.
        if (!mono) shown.AddThemeFontOverride("font", Shell.Host.Fonts.Sans(500, true));
        grid.AddChild(shown);
    }
}
