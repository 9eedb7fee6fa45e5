using System.Collections.Generic;
using Godot;
using AlteTor.App.Selection;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Every celestial body in the system and the typed identity each one renders
/// under. Picking a row shares it, so another Star System window can frame the same body;
/// receiving the sibling's pick moves the marker here.</summary>
public partial class StageListPanel : PanelView
{
    private RowSelection _selection = null!;

    public IReadOnlyList<StageListRow> Rows => _selection.Rows;
    public EntitySelection Selection => _selection.Current;

    protected override void Compose()
    {
        StageHost stage = Shell.Stage;
        // Rows hold this selection from construction, so it must exist before the first AddRow.
        _selection = new RowSelection(Shell, () => Link, ShareSelection);
        // The star plus every body, so a system with 5 bodies shows 6.
        int count = stage.StarSystem.Bodies.Count + 1;

        SetHeading(() => L.Panels.StageList.Title, () => L.Panels.StageList.Count(count));

        Body.AddThemeConstantOverride("separation", 2);
        // The star is always the first row; bodies follow in their list order, and moons are
        // indented one level under the preceding rows.
        AddRow(StageObject.Star, indent: 0);
        for (int index = 0; index < stage.StarSystem.Bodies.Count; index++)
            AddRow(new StageObject(index), stage.StarSystem.Bodies[index].IsMoon ? 1 : 0);
        Label hint = Text(() => L.Panels.StageList.Hint, Variations.TextCaption, true);
        hint.AddThemeConstantOverride("line_spacing", 2);
        Control gap = new() { CustomMinimumSize = new Vector2(0, Shell.Spec.Space(8)) };
        Body.AddChild(gap);
        Body.AddChild(hint);

        // Runs after every row is added, so the linked pick already stored for this panel can mark
        // its row.
        _selection.Show(Shell.Host.Selection.Of(Link));
    }

    protected override void OnSelectionDelivered(SelectionDelivery delivery) => _selection.Show(delivery.Selection);

    private void AddRow(StageObject target, int indent)
    {
        StageListRow row = new();
        row.Build(Shell, _selection, target, indent);
        _selection.Add(row);
        Body.AddChild(row);
    }
}
