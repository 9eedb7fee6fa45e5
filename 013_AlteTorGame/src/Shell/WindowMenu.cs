/*
 * Builds a window's right-click popup from three Godot PopupMenu nodes (a top menu plus stage and
 * inspect-in submenus) and turns pressed item ids into workspace model calls for that window.
 * Build must run first: it stores the shell context, parents the submenus under the menu and
 * routes every menu's IdPressed to Run. Open calls Fill, which clears and re-adds the items each
 * time so the checks show the window's current keep-in-front and stage state, then places the
 * popup. All ids share one integer space, split into ranges by base constants.
 */
using System.Collections.Generic;
using Godot;
using AlteTor.App;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell;

/// <summary>The window's own right-click menu.</summary>
public partial class WindowMenu : Node
{
    private readonly PopupMenu _menu = new();
    private readonly PopupMenu _stage = new();
    private readonly PopupMenu _inspectIn = new();
    /// <summary>
    /// The inspect-in items count their ids up from InspectInBase, 100, well clear of the fixed and
    /// stage ids.
    /// </summary>
    private readonly InspectInItems _inspectInItems = new(InspectInBase);

    private ShellContext _shell = null!;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "WindowMenu";
        _menu.Name = "Menu";
        _stage.Name = "Stage";
        _inspectIn.Name = "InspectIn";
        _menu.AddChild(_stage);
        _menu.AddChild(_inspectIn);
        AddChild(_menu);
        // All three menus feed the one Run, which works because no id repeats across them.
        _menu.IdPressed += id => Run((int)id);
        _stage.IdPressed += id => Run((int)id);
        _inspectIn.IdPressed += id => Run((int)id);
    }

    /// <summary>Fills the menu and shows it at the given screen position.</summary>
    public void Open(Vector2 screenPosition)
    {
        Fill();
        MenuPlacement.PopupAbove(_menu, screenPosition);
    }

    /// <summary>Marks the ids menu items are pressed through, so nothing reads a bare number.</summary>
    public static class Items
    {
        public const int Return = ReturnId;
        public const int KeepInFront = KeepInFrontId;
        public const int Close = CloseId;

        /// <summary>
        /// Same formula AddStage uses, so a test presses exactly the id the radio item carries.
        /// </summary>
        public static int Stage(StageSetting setting) => StageBase + (int)setting;
    }

    private const int ReturnId = 1;
    private const int KeepInFrontId = 2;
    private const int CloseId = 3;
    private const int StageBase = 10;
    private const int InspectInBase = 100;

    public void Fill()
    {
        WorkspaceWindow me = _shell.Window;
        _menu.Clear();
        _menu.AddItem(_shell.Text(L.Window.ReturnToMain), ReturnId);
        _menu.AddCheckItem(_shell.Text(L.Window.KeepInFront), KeepInFrontId);
        // SetItemChecked takes an index, so the item's index is looked up from its id.
        _menu.SetItemChecked(_menu.GetItemIndex(KeepInFrontId), me.KeepInFront);

        _stage.Clear();
        AddStage(StageSetting.Full, L.Window.StageFull);
        AddStage(StageSetting.Economy, L.Window.StageEconomy);
        AddStage(StageSetting.Off, L.Window.StageOff);
        _menu.AddSubmenuNodeItem(_shell.Text(L.Window.Stage), _stage);

        _inspectInItems.Fill(_inspectIn, _shell);
        _menu.AddSubmenuNodeItem(_shell.Text(L.Window.InspectIn), _inspectIn);
        _menu.AddSeparator();
        _menu.AddItem(_shell.Text(L.Window.Close), CloseId, (Key)KeyModifierMask.MaskAlt | Key.F4);
    }

    private void AddStage(StageSetting setting, Msg text)
    {
        // A setting whose value is 1 gets id 11.
        int id = StageBase + (int)setting;
        _stage.AddRadioCheckItem(_shell.Text(text), id);
        _stage.SetItemChecked(_stage.GetItemIndex(id), _shell.Window.Stage == setting);
    }

    public void Run(int id)
    {
        WorkspaceModel model = _shell.Workspace;
        WorkspaceWindow me = _shell.Window;
        // Inspect-in ids are offered first; when that handler claims the id, the switch is
        // skipped.
        if (_inspectInItems.Run(_shell, id)) return;
        switch (id)
        {
            case ReturnId: model.ReturnToMain(me.Id); break;
            case KeepInFrontId: model.SetKeepInFront(me.Id, !me.KeepInFront); break;
            case CloseId: model.CloseWindow(me.Id); break;
            default:
                // Only ids from 10 through 10 plus Off's value are cast back to a setting;
                // anything else does nothing.
                if (id < StageBase || id > StageBase + (int)StageSetting.Off) break;
                model.SetStage(me.Id, (StageSetting)(id - StageBase));
                break;
        }
    }

    /// <summary>The menu item an inspect-in target carries, for a test that wants to act on it.</summary>
    public int InspectInId(WindowId target) => _inspectInItems.IdOf(target);

    /// <summary>What each target window's item is called — what a test reads to tell them apart.</summary>
    public IReadOnlyList<string> InspectInTexts()
    {
        var texts = new List<string>();
        // Reads the submenu as the last Fill left it.
        for (int index = 0; index < _inspectIn.ItemCount; index++)
        {
            texts.Add(_inspectIn.GetItemText(index));
        }
        return texts;
    }
}
