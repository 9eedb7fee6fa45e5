/*
 * Builds the stage's context menu. Fill rebuilds it either with object actions for a target, or
 * with stage-wide actions plus link-group and inspect-in submenus when there is no target. Open
 * then pops it up at a screen point. Pressed ids from all three popups go to Run, which acts on
 * the target stored by the last Fill, so object actions depend on Fill having run first.
 * Accelerator turns the first stage-scope shortcut of an action into an engine keycode for display
 * beside an item.
 */
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.Game.Stage;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

public partial class StageMenu : Node
{
    /// <summary>
    /// Fixed ids stay below LinkBase, link-group ids start at 20, and inspect-in ids start at 100,
    /// so Run can tell the bands apart by value.
    /// </summary>
    private const int InspectId = 1, NewTabId = 2, NewWindowId = 3, FlyId = 4, ToggleId = 5;
    private const int OverviewId = 10, FrameId = 11, ClearId = 12, LinkBase = 20, InspectInBase = 100;
    private readonly PopupMenu _menu = new();
    private readonly PopupMenu _links = new();
    private readonly PopupMenu _inspectIn = new();
    private readonly InspectInItems _inspectInItems = new(InspectInBase);
    private ShellContext _shell = null!;
    private StageObject? _target;
    public StageObject? Target => _target;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "StageMenu";
        _menu.Name = "Menu";
        _links.Name = "Links";
        _inspectIn.Name = "InspectIn";
        _menu.AddChild(_links);
        _menu.AddChild(_inspectIn);
        AddChild(_menu);
        _menu.IdPressed += id => Run((int)id);
        _links.IdPressed += id => Run((int)id);
        _inspectIn.IdPressed += id => Run((int)id);
    }

    public void Open(StageObject? target, Vector2 stagePosition)
    {
        Fill(target);
        var stage = _shell.Stage;
        // The stage-local point is scaled by the window's content scale factor and then offset by
        // the stage's screen position. For example, a stage at (100, 50), a point (30, 20) and a
        // scale of 2 give (160, 90).
        var screen = stage.GetScreenPosition() + stagePosition * stage.GetWindow().ContentScaleFactor;
        _menu.Popup(new Rect2I((Vector2I)screen, Vector2I.Zero));
    }

    public bool IsOpen => _menu.Visible;
    public void Close() => _menu.Hide();

    /// <summary>Opens the menu for the selection, at its projection or else at the stage centre.</summary>
    public void OpenFromKeyboard()
    {
        var stage = _shell.Stage;
        var target = stage.Selection;
        // Without a selection, or when the selection has no projection, the menu opens at the
        // stage centre with no target.
        var at = target is { } anchor && stage.ProjectionOf(anchor) is { } projection
            ? projection.Position : stage.Size / 2;
        Open(target, at);
    }

    public void Fill(StageObject? target)
    {
        _target = target;
        var stage = _shell.Stage;
        _menu.Clear();
        if (target is { } readable)
        {
            _menu.AddItem(_shell.Text(L.Object.Inspect), InspectId);
            _menu.AddItem(_shell.Text(L.Object.OpenNewTab), NewTabId,
                Accelerator(_shell, ShellAction.OpenInNewTab));
            _menu.AddItem(_shell.Text(L.Object.OpenNewWindow), NewWindowId,
                Accelerator(_shell, ShellAction.OpenInNewWindow));
            _menu.AddItem(_shell.Text(L.Panels.Body.Fly), FlyId);
            _menu.AddSeparator();
            // The toggle item's label reflects whether the target is already in the selection.
            var chosen = stage.Selected.Contains(readable);
            _menu.AddItem(_shell.Text(chosen ? L.Object.RemoveFromSelection
                : L.Object.AddToSelection), ToggleId);
            return;
        }
        _menu.AddItem(_shell.Text(L.Stage.Overview), OverviewId);
        _menu.AddItem(_shell.Text(L.Stage.Frame), FrameId);
        _menu.AddItem(_shell.Text(L.Stage.ClearSelection), ClearId);
        // Clear is disabled rather than hidden when nothing is selected.
        _menu.SetItemDisabled(_menu.GetItemIndex(ClearId), stage.Selected.Count == 0);
        _menu.AddSeparator();
        LinkItems.Fill(_links, _shell, LinkBase, _shell.Window.StageLink);
        _menu.AddSubmenuNodeItem(_shell.Text(L.Link.StageGroup), _links);
        _inspectInItems.Fill(_inspectIn, _shell);
        _menu.AddSubmenuNodeItem(_shell.Text(L.Window.InspectIn), _inspectIn);
    }

    /// <summary>Stable ids of the menu's items.</summary>
    public static class Items
    {
        public const int Inspect = InspectId, NewTab = NewTabId, NewWindow = NewWindowId;
        public const int Toggle = ToggleId;
        public const int Clear = ClearId;
        /// <summary>
        /// For example, the link group with value 3 maps to id 23.
        /// </summary>
        public static int Link(LinkGroup link) => LinkBase + (int)link;
    }

    /// <summary>The item texts in display order.</summary>
    public IReadOnlyList<string> ItemTexts()
    {
        var texts = new List<string>();
        for (var i = 0; i < _menu.ItemCount; i++)
            texts.Add(_menu.GetItemText(i));
        return texts;
    }

    public void Run(int id)
    {
        var stage = _shell.Stage;
        // Inspect-in items get the first chance to claim the id and stop dispatch if they handle
        // it.
        if (_inspectInItems.Run(_shell, id))
            return;
        switch (id)
        {
            // The guards make object actions do nothing when the menu was filled without a target.
            case InspectId when _target is { } readable:
                stage.Select(readable);
                _shell.StageClicked(readable);
                break;
            case NewTabId when _target is { } readable:
                _shell.OpenInNewTab(stage.EntityOf(readable));
                break;
            case NewWindowId when _target is { } readable:
                _shell.OpenInNewWindow(stage.EntityOf(readable));
                break;
            case FlyId when _target is { } readable:
                stage.FlyTo(readable);
                break;
            case ToggleId when _target is { } readable:
                stage.Toggle(readable);
                _shell.ShareStageSelection();
                break;
            case OverviewId:
                stage.Overview();
                break;
            case FrameId:
                stage.FrameSelection();
                break;
            case ClearId:
                stage.Select(null);
                break;
            // Ids 20 through 24 are turned back into a link group by subtracting the base.
            case >= LinkBase and <= 24:
                _shell.Workspace.SetStageLink(_shell.Window.Id, (LinkGroup)(id - LinkBase));
                break;
        }
    }

    public int InspectInId(WindowId target) => _inspectInItems.IdOf(target);
    internal static Key Accelerator(ShellContext shell, ShellAction action)
    {
        var keys = shell.Shortcuts.Keys(action, ShortcutScope.Stage);
        // With no binding in stage scope, the item shows no accelerator.
        if (keys is not { Count: >= 1 })
            return 0;
        // Only the first bound chord is shown.
        var chord = keys[0];
        // Only keys whose label round-trips map to an engine keycode.
        if (new KeyChord(chord.Key, false, false, false).Label(false) != chord.Key)
            return 0;
        var code = OS.FindKeycodeFromString(chord.Key);
        if (code == Key.None)
            return 0;
        // Modifiers are ORed in as mask bits. Command uses the engine's Cmd-or-Ctrl mask, so it
        // shows as Cmd on macOS and as Ctrl elsewhere.
        if (chord.Command)
            code |= (Key)KeyModifierMask.MaskCmdOrCtrl;
        if (chord.Shift)
            code |= (Key)KeyModifierMask.MaskShift;
        if (chord.Alt)
            code |= (Key)KeyModifierMask.MaskAlt;
        return code;
    }
}
