/*
 * Holds the shipped keymap as a flat list in which one action may appear several times, with
 * different chords or in both scopes, and derives the rebindable slots from it. Slots keeps only
 * actions that ShortcutRegistry.IsRebindable accepts, then collapses repeats with Distinct on the
 * value-equal slot struct, so ZoomIn's four Stage chords give one slot while CollapseAll, bound in
 * Window and Stage, gives two. Slots reads Defaults during static initialization, and static
 * property initializers run in text order, so Defaults must stay declared above Slots or Where
 * would receive null. Clashes finds chord collisions in any shortcut table, and Conflicts turns
 * them into readable lines.
 */
namespace AlteTor.App.Shell;

using System.Collections.Generic;
using System.Linq;

/// <summary>A rebindable shortcut's stable identity: what it does and where it fires.</summary>
/// <param name="Action">The command the shortcut activates.</param>
/// <param name="Context">Whether it needs the pointer on the stage or fires app-wide (window).</param>
public readonly record struct ShortcutSlot(ShellAction Action, ShortcutScope Context);

/// <summary>One rebindable shortcut: a command, its scope, and its chord (one of several triggers).</summary>
/// <param name="Action">The command activated.</param>
/// <param name="Context">Whether it needs the pointer on the stage, or fires app-wide.</param>
/// <param name="Chord">The keystroke.</param>
public sealed record Shortcut(ShellAction Action, ShortcutScope Context, KeyChord Chord);

/// <summary>The components' default keymap, and the detector for clashing shortcuts.</summary>
public static class ShellShortcuts
{
    /// <summary>Every shortcut's shipped chord.</summary>
    public static IReadOnlyList<Shortcut> Defaults { get; } =
    [
        new Shortcut(ShellAction.CloseTab, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("W", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.ReopenClosed, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("T", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.CollapseAll, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("H", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.NextTab, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("PageDown", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.RecentTab, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("Tab", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.PreviousTab, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("PageUp", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.RecentTabBack, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("Tab", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.MoveTabRight, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("PageDown", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.MoveTabLeft, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("PageUp", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.Escape, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("Escape", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OpenSettings, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("Comma", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.NextRegion, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("F6", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.PreviousRegion, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("F6", Command: false, Shift: true,  Alt: false)),
        new Shortcut(ShellAction.SendFeedback, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("F", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.ToggleFullscreen, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("F11", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.TabMenu, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("F10", Command: false, Shift: true,  Alt: false)),
        new Shortcut(ShellAction.TabMenu, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("Menu", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ToggleMaximize, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("M", Command: true,  Shift: true,  Alt: false)),
        new Shortcut(ShellAction.OpenPalette, ShortcutScope.Window, new AlteTor.App.Shell.KeyChord("K", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.CollapseAll, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Z", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.Overview, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Home", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.FrameSelection, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("F", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomIn,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("PageUp",    Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomIn,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Equal",      Command: false, Shift: true,  Alt: false)),
        new Shortcut(ShellAction.ZoomIn,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Equal",      Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomIn,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("KpAdd",      Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomOut, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("PageDown",   Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomOut, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Minus",      Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.ZoomOut, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("KpSubtract", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OrbitLeft,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Left",  Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OrbitRight, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Right", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OrbitUp,    ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Up",    Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OrbitDown,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Down",  Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.PanForward, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("W", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.PanBack,    ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("S", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.PanLeft,    ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("A", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.PanRight,   ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("D", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.LevelUp,      ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("U",         Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.TopDownView,  ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("T",         Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.CameraBack,   ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Backspace", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.CameraForward, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Backspace", Command: false, Shift: true, Alt: false)),
        new Shortcut(ShellAction.FlyToSelection, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Enter",   Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.FlyToSelection, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("KpEnter", Command: false, Shift: false, Alt: false)),
        new Shortcut(ShellAction.OpenInNewTab, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Enter",   Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.OpenInNewWindow, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("Enter", Command: false, Shift: true, Alt: false)),
        new Shortcut(ShellAction.OpenInNewTab, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("KpEnter", Command: true,  Shift: false, Alt: false)),
        new Shortcut(ShellAction.OpenInNewWindow, ShortcutScope.Stage, new AlteTor.App.Shell.KeyChord("KpEnter", Command: false, Shift: true, Alt: false)),
    ];

    /// <summary>The shortcuts a user may rebind: every slot whose action the registry marks rebindable.</summary>
    public static IReadOnlyList<ShortcutSlot> Slots { get; } =
    [
        .. Defaults
            .Where(shortcut => ShortcutRegistry.IsRebindable(shortcut.Action))
            .Select(shortcut => new ShortcutSlot(shortcut.Action, shortcut.Context))
            .Distinct(),
    ];

    /// <summary>A plain-text description of every chord bound to different actions in a shortcut table (for Diagnostics).</summary>
    public static IReadOnlyList<string> Conflicts(IReadOnlyList<Shortcut> shortcuts)
    {
        // Collects one line per clashing pair, in the order Clashes yields them; an empty or
        // clash-free table gives an empty result rather than null.
        var conflicts = new List<string>();
        // AddRange enumerates the lazy Clashes sequence right here, so a null table throws at this
        // point. The label is built from the first shortcut's chord, which is the same chord as
        // the second's, and it is told whether the app runs on macOS. Each line names both actions
        // with their scopes, for example a chord shared by ZoomIn (Stage) and NextTab (Window)
        // reads as the chord label, then "ZoomIn (Stage) and NextTab (Window)".
        conflicts.AddRange(Clashes(shortcuts).Select(pair => $"{pair.First.Chord.Label(OperatingSystem.IsMacOS())}: {pair.First.Action} ({pair.First.Context}) and {pair.Second.Action} ({pair.Second.Context})"));
        // The spread copies the lines into a fresh collection, so callers receive a read-only view
        // that is separate from the local list.
        return [.. conflicts];
    }

    /// <summary>
    /// Every pair of shortcuts that share a chord but bind different actions, whatever their scope: such a pair would make
    /// the components (<see cref="ShortcutScope.Window"/>) and the stage (<see cref="ShortcutScope.Stage"/>) fire
    /// different actions off the same keystroke - depending on where the pointer is.
    /// </summary>
    public static IEnumerable<(Shortcut First, Shortcut Second)> Clashes(IReadOnlyList<Shortcut> shortcuts)
    {
        // Because this method is an iterator, the null check does not run when Clashes is called;
        // it runs on the first MoveNext, so the exception appears wherever the result is first
        // enumerated.
        ArgumentNullException.ThrowIfNull(shortcuts);
        // Each shortcut is compared with every later one, which costs n(n-1)/2 comparisons; a
        // table of 48 entries means 1128 checks.
        for (var i = 0; i < shortcuts.Count; i++)
        {
            // Starting j at i + 1 skips self-comparison and reports each unordered pair once, with
            // First always earlier in the table than Second.
            for (var j = i + 1; j < shortcuts.Count; j++)
            {
                // Scope is deliberately ignored, so a Window and a Stage binding on the same chord
                // still count, while repeated entries for the same action never do. For example,
                // with three entries on one chord whose actions are X, Y, X, pairs (0,1) and (1,2)
                // are yielded and (0,2) is skipped because both are X.
                if (shortcuts[i].Chord == shortcuts[j].Chord && shortcuts[i].Action != shortcuts[j].Action)
                {
                    // Pairs are yielded lazily, so enumerating the result twice repeats the whole
                    // scan against the table's contents at that moment.
                    yield return (shortcuts[i], shortcuts[j]);
                }
            }
        }
    }
}
