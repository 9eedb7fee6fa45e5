/*
 * Builds the shell's main popup menu and turns the chosen item ids back into shell actions. Build
 * must run first: it stores the shell context, makes the Closed and Layouts popups children of the
 * root menu, and wires their IdPressed signals. Each Open rebuilds all three popups from the
 * current workspace and layout state, so list positions match what Run and Reopen later decode.
 * Ids fall into fixed small numbers, ClosedBase plus an index for closed entries, and PresetBase
 * or NamedBase plus an index for layouts.
 */
using System;
using AlteTor.App.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// Menu bar popup: settings, layouts, closed windows, and the app actions.
public partial class MainMenu : Node
{
    /// <summary>
    /// Fixed ids of the root menu. Ids from the root menu and the Layouts submenu both go to Run,
    /// so every fixed id must differ from the others and lie below PresetBase.
    /// </summary>
    const int CollapseId = 1;
    const int ReopenLastId = 2;
    const int RestoreLayoutId = 3;
    const int ShortcutsId = 4;
    const int QuitId = 5;

    /// <summary>
    /// Public copies of some ids, so code outside this class can refer to the same items, for
    /// example ones it adds to LayoutsMenu.
    /// </summary>
    public static class Items
    {
        public const int Settings = 6;
        public const int SendFeedback = 7;
        public const int About = 11;
        public const int SignOut = 12;
        public const int StageWindow = 14;

        public const int FirstPreset = 200;
        public const int FirstNamed = 300;
        public const int LastLayout = 15;
        public const int SaveLayout = 16;
        public const int ShareLayout = 18;
        public const int ImportLayout = 19;
        public const int RestoreLayout = RestoreLayoutId;
    }

    const int SettingsId = Items.Settings;
    const int SendFeedbackId = Items.SendFeedback;
    const int MyFeedbackId = 8;
    const int HelpId = 9;
    const int EncyclopediaId = 10;
    const int AboutId = Items.About;
    const int SignOutId = Items.SignOut;
    const int StageWindowId = Items.StageWindow;

    const int LastLayoutId = Items.LastLayout;
    const int SaveLayoutId = Items.SaveLayout;
    const int ManageLayoutsId = 17;
    const int ShareLayoutId = Items.ShareLayout;
    const int ImportLayoutId = Items.ImportLayout;

    /// <summary>
    /// Closed entries use ClosedBase plus their list index, and the Closed handler subtracts it
    /// again. For example, the third entry gets 102 and reopens index 2.
    /// </summary>
    const int ClosedBase = 100;
    const int PresetBase = Items.FirstPreset;
    /// <summary>
    /// Presets get 200 and up and named layouts 300 and up, so the two ranges stay apart only while
    /// there are fewer than 100 presets.
    /// </summary>
    const int NamedBase = Items.FirstNamed;

    /// <summary>
    /// The popups are created once and kept. Only their items are rebuilt on each Open.
    /// </summary>
    readonly PopupMenu _menu = new();
    readonly PopupMenu _closed = new();
    readonly PopupMenu _layouts = new();

    /// <summary>
    /// Set by Build. Open and Run dereference it, so they need Build to have run first.
    /// </summary>
    ShellContext _shell = null!;

    /// <summary>Wrappers can add their own items to the Layouts submenu.</summary>
    public PopupMenu LayoutsMenu => _layouts;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "MainMenu";
        _menu.Name = "Menu";
        _closed.Name = "Closed";
        _layouts.Name = "Layouts";
        // Godot's AddSubmenuNodeItem needs the submenu to be a child of the popup that shows it.
        _menu.AddChild(_closed);
        _menu.AddChild(_layouts);
        AddChild(_menu);

        _menu.IdPressed += id => Run((int)id);
        // The Closed popup has its own handler, so its ids may overlap ranges that Run uses.
        _closed.IdPressed += id => Reopen((int)id - ClosedBase);
        _layouts.IdPressed += id => Run((int)id);
    }

    /// Open above the clicked entry; rebuild every time so lists are current.
    public void Open(Vector2 screenPosition)
    {
        Fill();

        MenuPlacement.PopupAbove(_menu, screenPosition);
    }

    void Fill()
    {
        var layout = _shell.Layout;
        var closed = _shell.Workspace.Closed;
        _menu.Clear();

        _menu.AddIconItem(Icons.Get(Icon.Settings, 16), _shell.Text(L.Shell.Settings), SettingsId,
            Accelerator(ShellAction.OpenSettings));
        _menu.AddSeparator();
        _menu.AddItem(_shell.Text(L.Shell.SendFeedback), SendFeedbackId,
            Accelerator(ShellAction.SendFeedback));
        _menu.AddItem(_shell.Text(L.Shell.MyFeedback), MyFeedbackId);
        _menu.AddSeparator();
        _menu.AddItem(_shell.Text(L.Shell.Help), HelpId);
        _menu.AddItem(_shell.Text(L.Shell.Encyclopedia), EncyclopediaId);
        _menu.AddItem(_shell.Text(L.Shell.Shortcuts), ShortcutsId);
        _menu.AddSeparator();

        FillLayouts();
        _menu.AddSubmenuNodeItem(_shell.Text(L.Shell.Layouts), _layouts);
        _menu.AddItem(_shell.Text(layout.CollapsedAll ? L.Shell.RestoreAll : L.Shell.CollapseAll),
            CollapseId, Accelerator(ShellAction.CollapseAll));
        _menu.AddItem(_shell.Text(L.Shell.ReopenLast), ReopenLastId, Accelerator(ShellAction.ReopenClosed));
        // The item is disabled when nothing is closed. The index is looked up because ids and item
        // positions differ.
        _menu.SetItemDisabled(_menu.GetItemIndex(ReopenLastId), closed.Count == 0);

        _closed.Clear();
        if (closed.Count == 0)
        {
            // Placeholder id 99 is just below ClosedBase. It sits at index 0 because the popup was
            // cleared just above, and being disabled it cannot be pressed.
            _closed.AddItem(_shell.Text(L.Shell.NothingClosed), 99);
            _closed.SetItemDisabled(0, true);
        }
        for (var i = 0; i < closed.Count; i++)
        {
            var entry = closed[i];
            // The local close time uses the invariant culture, so it always reads like 14:05.
            var when = entry.ClosedAt.ToLocalTime().ToString("HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);
            // An entry is drawn as a window or a tab. The cast below throws for any other entry
            // type.
            if (entry is ClosedWindow window)
            {
                _closed.AddIconItem(Icons.Get(Icon.External, 16), $"{WindowText(window)}    {when}",
                    ClosedBase + i);
                continue;
            }
            var tab = (ClosedTab)entry;
            _closed.AddItem($"{_shell.Text(PanelCatalog.Title(tab.Address))}    {when}",
                ClosedBase + i);
        }
        _menu.AddSubmenuNodeItem(_shell.Text(L.Shell.ReopenClosed), _closed);
        _menu.AddIconItem(Icons.Get(Icon.External, 16), _shell.Text(L.Window.NewStageWindow), StageWindowId);

        _menu.AddSeparator();
        _menu.AddItem(_shell.Text(L.Shell.About), AboutId);
        _menu.AddSeparator();
        _menu.AddItem(_shell.Text(L.Shell.SignOut), SignOutId);
        _menu.AddItem(_shell.Text(L.Shell.Quit), QuitId);
    }

    /// <summary>
    /// Presets come first, then user-named layouts, then the fixed layout commands. The index of
    /// each item in its list becomes part of its id.
    /// </summary>
    void FillLayouts()
    {
        var layouts = _shell.Layouts;
        _layouts.Clear();
        var presets = layouts.Offered;
        for (var i = 0; i < presets.Count; i++)
        {
            _layouts.AddItem(_shell.Text(LayoutCommands.PresetName(presets[i])), PresetBase + i);
        }

        _layouts.AddSeparator();
        var named = layouts.Named;
        for (var i = 0; i < named.Count; i++)
        {
            _layouts.AddItem(named[i].Name, NamedBase + i);  // a chosen name, not a translatable string
        }

        // This separator is only added when named layouts exist, so two separators never sit next
        // to each other.
        if (named.Count > 0)
        {
            _layouts.AddSeparator();
        }
        _layouts.AddItem(_shell.Text(L.Layouts.Last), LastLayoutId);
        // Last needs a remembered layout. Save as and Manage both depend on CanName.
        _layouts.SetItemDisabled(_layouts.GetItemIndex(LastLayoutId), !layouts.HasLast);
        _layouts.AddItem(_shell.Text(L.Layouts.SaveAs), SaveLayoutId);
        _layouts.SetItemDisabled(_layouts.GetItemIndex(SaveLayoutId), !layouts.CanName);
        _layouts.AddItem(_shell.Text(L.Layouts.Manage), ManageLayoutsId);
        _layouts.SetItemDisabled(_layouts.GetItemIndex(ManageLayoutsId), !layouts.CanName);
        _layouts.AddSeparator();
        _layouts.AddItem(_shell.Text(L.Layouts.Share), ShareLayoutId);
        _layouts.AddItem(_shell.Text(L.Layouts.Import), ImportLayoutId);
        _layouts.AddSeparator();
        _layouts.AddItem(_shell.Text(L.Shell.RestoreLayout), RestoreLayoutId);
    }

    /// <summary>
    /// Layout ranges are checked against the current list counts before the fixed ids. For example,
    /// 201 applies Offered[1], and 300 applies Named[0] by its name. These lists must be unchanged
    /// since Fill, or an id can point at a different entry.
    /// </summary>
    public void Run(int id)
    {
        var presets = _shell.Layouts.Offered;
        if (id >= PresetBase && id < PresetBase + presets.Count)
        {
            _shell.Layouts.ApplyPreset(presets[id - PresetBase]);
            return;
        }
        var named = _shell.Layouts.Named;
        if (id >= NamedBase && id < NamedBase + named.Count)
        {
            _shell.Layouts.ApplyNamed(named[id - NamedBase].Name);
            return;
        }

        // Ids that match no case, such as ones a wrapper adds to the Layouts submenu, do nothing
        // here.
        switch (id)
        {
            case SettingsId: _shell.Run(ShellAction.OpenSettings); break;
            case SendFeedbackId: _shell.Run(ShellAction.SendFeedback); break;
            case MyFeedbackId: _shell.Run(ShellAction.MyFeedback); break;
            case HelpId: _shell.Run(ShellAction.Help); break;
            case EncyclopediaId: _shell.Run(ShellAction.Encyclopedia); break;
            // About has no ShellAction of its own and opens the settings on their "about" page
            // instead.
            case AboutId: _shell.OpenSettings("about"); break;
            case SignOutId: _shell.Run(ShellAction.SignOut); break;
            case LastLayoutId: _shell.Layouts.ReopenLast(); break;
            case SaveLayoutId: _shell.Layouts.AskSaveAs(); break;
            case ManageLayoutsId: _shell.Layouts.AskManage(); break;
            case ShareLayoutId: _shell.Layouts.CopyShare(); break;
            case ImportLayoutId: _shell.Layouts.AskImport(); break;
            case CollapseId: _shell.Run(ShellAction.CollapseAll); break;
            case ReopenLastId: _shell.Run(ShellAction.ReopenClosed); break;
            case StageWindowId: _shell.Run(ShellAction.NewStageWindow); break;
            case RestoreLayoutId: _shell.Run(ShellAction.RestoreLayout); break;
            case ShortcutsId:
                // Shortcuts opens the help panel directly in the layout rather than through a
                // shell action.
                _shell.Layout.Open(PanelAddress.Create("help.shortcuts"));
                break;
            case QuitId: _shell.Run(ShellAction.Quit); break;
        }
    }

    /// <summary>
    /// The index matches the position in Workspace.Closed that Fill used when it built the list.
    /// </summary>
    void Reopen(int index)
    {
        _shell.Workspace.ReopenClosed(index);
    }

    string WindowText(ClosedWindow window)
    {
        // A window that held no panels is shown with the stage-only text.
        if (window.Addresses.Count == 0)
        {
            return _shell.Text(L.Window.StageOnly);
        }
        var first = _shell.Text(PanelCatalog.Title(window.Addresses[0]));
        // With more than one tab, the title names the first panel and counts the rest. For
        // example, a TabCount of 3 passes the first title and 2.
        return window.TabCount <= 1
            ? first
            : _shell.Text(L.Window.Closed(first, window.TabCount - 1));
    }

    /// The root menu shows one accelerator, so show the first chord bound
    /// to the action. Empty unless it is a single letter.
    Godot.Key Accelerator(ShellAction action)
    {
        // A null or empty chord list gives default, which is Key 0 and means no accelerator is
        // shown.
        var chords = _shell.Shortcuts.Keys(action);
        if (chords == null || chords.Count < 1)
        {
            return default;
        }
        var chord = chords[0];
        // Only single ASCII letters qualify, so keys such as "F5" or "1" show no accelerator.
        if (chord.Key.Length != 1 || !char.IsAsciiLetter(chord.Key[0]))
        {
            return default;
        }
        // Godot letter keys equal the uppercase ASCII codes, so 's' becomes Key.S. A chord "s"
        // with Command and Shift gives S with CmdOrCtrl and Shift masks.
        var accelerator = (Godot.Key)char.ToUpperInvariant(chord.Key[0]);
        if (chord.Command)
        {
            accelerator |= (Godot.Key)KeyModifierMask.MaskCmdOrCtrl;
        }
        if (chord.Shift)
        {
            accelerator |= (Godot.Key)KeyModifierMask.MaskShift;
        }
        if (chord.Alt)
        {
            accelerator |= (Godot.Key)KeyModifierMask.MaskAlt;
        }
        return accelerator;
    }
}
