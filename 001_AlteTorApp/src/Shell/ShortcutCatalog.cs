namespace AlteTor.App.Shell;

using System.Collections.Generic;
using System.Linq;
using AlteTor.Localization;

/// <summary>One shortcut as the Settings surface sees it: identity, where on the page it belongs, what it is called.</summary>
/// <param name="Slot">The shortcut's identity (action and scope).</param>
/// <param name="Group">The group it lists under on the Settings Controls page.</param>
/// <param name="Name">Its human label.</param>
public sealed record ShortcutRow(ShortcutSlot Slot, ShortcutGroup Group, Msg Name);

/// <summary>
/// The Settings surface's catalog: every rebindable shortcut, in the order the page lists them, with its group and label. This is the
/// page's data - the runtime keymap and chords live in <see cref="ShellShortcuts"/>.
/// </summary>
public static class ShortcutCatalog
{
    /// <summary>Every rebindable shortcut, in the page's listing order.</summary>
    public static IReadOnlyList<ShortcutRow> Rows { get; } =
    [
        // Stage view: act on the focused stage.
        Stage(ShellAction.OrbitLeft, Localization.L.Panels.Settings.Controls.Actions.OrbitLeft),
        Stage(ShellAction.OrbitRight, Localization.L.Panels.Settings.Controls.Actions.OrbitRight),
        Stage(ShellAction.OrbitUp, Localization.L.Panels.Settings.Controls.Actions.OrbitUp),
        Stage(ShellAction.OrbitDown, Localization.L.Panels.Settings.Controls.Actions.OrbitDown),
        Stage(ShellAction.PanForward, Localization.L.Panels.Settings.Controls.Actions.PanForward),
        Stage(ShellAction.PanBack, Localization.L.Panels.Settings.Controls.Actions.PanBack),
        Stage(ShellAction.PanLeft, Localization.L.Panels.Settings.Controls.Actions.PanLeft),
        Stage(ShellAction.PanRight, Localization.L.Panels.Settings.Controls.Actions.PanRight),
        Stage(ShellAction.ZoomIn, Localization.L.Panels.Settings.Controls.Actions.ZoomIn),
        Stage(ShellAction.ZoomOut, Localization.L.Panels.Settings.Controls.Actions.ZoomOut),
        Stage(ShellAction.FlyToSelection, Localization.L.Panels.Settings.Controls.Actions.FlyToSelection),
        Stage(ShellAction.OpenInNewTab, Localization.L.Panels.Settings.Controls.Actions.OpenInNewTab),
        Stage(ShellAction.OpenInNewWindow, Localization.L.Panels.Settings.Controls.Actions.OpenInNewWindow),
        Stage(ShellAction.Overview, Localization.L.Panels.Settings.Controls.Actions.Overview),
        Stage(ShellAction.FrameSelection, Localization.L.Panels.Settings.Controls.Actions.FrameSelection),
        Stage(ShellAction.LevelUp, Localization.L.Panels.Settings.Controls.Actions.LevelUp),
        Stage(ShellAction.TopDownView, Localization.L.Panels.Settings.Controls.Actions.TopDownView),
        Stage(ShellAction.CameraBack, Localization.L.Panels.Settings.Controls.Actions.CameraBack),
        Stage(ShellAction.CameraForward, Localization.L.Panels.Settings.Controls.Actions.CameraForward),
        Stage(ShellAction.CollapseAll, Localization.L.Panels.Settings.Controls.Actions.CollapseAll),
        // Components: act on the panel or window.
        Panels(ShellAction.CloseTab, Localization.L.Panels.Settings.Controls.Actions.CloseTab),
        Panels(ShellAction.ReopenClosed, Localization.L.Panels.Settings.Controls.Actions.ReopenClosed),
        Panels(ShellAction.NextTab, Localization.L.Panels.Settings.Controls.Actions.NextTab),
        Panels(ShellAction.PreviousTab, Localization.L.Panels.Settings.Controls.Actions.PreviousTab),
        Panels(ShellAction.RecentTab, Localization.L.Panels.Settings.Controls.Actions.RecentTab),
        Panels(ShellAction.RecentTabBack, Localization.L.Panels.Settings.Controls.Actions.RecentTabBack),
        Panels(ShellAction.MoveTabLeft, Localization.L.Panels.Settings.Controls.Actions.MoveTabLeft),
        Panels(ShellAction.MoveTabRight, Localization.L.Panels.Settings.Controls.Actions.MoveTabRight),
        Panels(ShellAction.TabMenu, Localization.L.Panels.Settings.Controls.Actions.TabMenu),
        Panels(ShellAction.ToggleMaximize, Localization.L.Panels.Settings.Controls.Actions.ToggleMaximize),
        Panels(ShellAction.NextRegion, Localization.L.Panels.Settings.Controls.Actions.NextRegion),
        Panels(ShellAction.PreviousRegion, Localization.L.Panels.Settings.Controls.Actions.PreviousRegion),
        Panels(ShellAction.CollapseAll, Localization.L.Panels.Settings.Controls.Actions.CollapseAll),
        General(ShellAction.OpenPalette, Localization.L.Panels.Settings.Controls.Actions.OpenPalette),
        General(ShellAction.OpenSettings, Localization.L.Panels.Settings.Controls.Actions.OpenSettings),
        General(ShellAction.SendFeedback, Localization.L.Panels.Settings.Controls.Actions.SendFeedback),
        General(ShellAction.ToggleFullscreen, Localization.L.Panels.Settings.Controls.Actions.ToggleFullscreen),
    ];

    /// <summary>The slot's catalog row; the slot must have one.</summary>
    public static ShortcutRow Of(ShortcutSlot slot) => Rows.First(row => row.Slot == slot);

    /// <summary>
    /// Stage rows always take the Stage scope and the Stage group together. CollapseAll is listed
    /// once here and once under Panels, and the two rows stay distinct slots because their scopes
    /// differ.
    /// </summary>
    private static ShortcutRow Stage(ShellAction action, Msg name) => new(new ShortcutSlot(action, ShortcutScope.Stage), ShortcutGroup.Stage, name);

    /// <summary>
    /// Panels and General rows both fire app-wide (Window scope) and differ only in their group.
    /// Moving an action between these two groups therefore leaves its slot unchanged.
    /// </summary>
    private static ShortcutRow Panels(ShellAction action, Msg name) => new(new ShortcutSlot(action, ShortcutScope.Window), ShortcutGroup.Panels, name);

    /// <summary>
    /// This uses the same Window scope as Panels. Listing one action under both would give two rows
    /// with equal slots, and Of would only ever return the first; Of throws
    /// InvalidOperationException for a slot with no row.
    /// </summary>
    private static ShortcutRow General(ShellAction action, Msg name) => new(new ShortcutSlot(action, ShortcutScope.Window), ShortcutGroup.General, name);
}

/// <summary>One rebindable shortcut as data: its slot and its chords (one or more triggers for the same action).</summary>
/// <param name="Action">The command the shortcut activates.</param>
/// <param name="Context">Whether it needs the pointer on the stage, or fires app-wide.</param>
/// <param name="Keys">The chords that activate it.</param>
public sealed record ShortcutBinding(ShellAction Action, ShortcutScope Context, IReadOnlyList<KeyChord> Keys)
{
    /// <summary>The shortcut's identity.</summary>
    public ShortcutSlot Slot => new(Action, Context);

    /// <summary>Equality follows the contents; the collection type does not matter.</summary>
    public bool Equals(ShortcutBinding? other) =>
        other is not null
        && Action == other.Action
        && Context == other.Context
        && Keys.SequenceEqual(other.Keys);

    /// <summary>Hash over action, scope, and each chord.</summary>
    public override int GetHashCode()
    {
        // System.HashCode is seeded per process, so these values differ between runs and must not
        // be stored or compared across processes.
        var hash = new System.HashCode();
        // Action, scope and every chord feed the hash because Equals compares exactly these.
        // Leaving one out would stay correct but collide more often.
        hash.Add(Action);
        hash.Add(Context);
        // Chords are added in list order, matching SequenceEqual in Equals, so the same chords in
        // another order give an unequal binding. With no chords the hash covers only action and
        // scope.
        foreach (var key in Keys)
        {
            // HashCode.Add uses the default equality comparer for KeyChord, the same one
            // SequenceEqual uses, so equal bindings always hash equal.
            hash.Add(key);
        }

        return hash.ToHashCode();
    }
}
