using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// The "Open in" radio group: open the inspection in this window, open it in Main, or move it into
/// some other child window. Each tree that shows the group gets its own instance, and the first
/// item's id decides which instance a chosen item goes back to.
/// </summary>
public sealed class InspectInItems
{
    /// <summary>
    /// Item ids run from _first to _first + count - 1, and Run maps an id back by subtracting
    /// _first; with _first 100 and three rows, id 101 is _targets[1].
    /// </summary>
    private readonly int _first;

    /// <summary>Takes the id the first item of this group gets; later items count up from it.</summary>
    public InspectInItems(int first) => _first = first;

    /// <summary>The targets this tree's popup offers, in the order they are filled.</summary>
    private readonly List<WindowId> _targets = [];

    /// <summary>
    /// Fills the popup. This window, then Main, then every other child window in the workspace's
    /// order.
    /// </summary>
    public void Fill(PopupMenu menu, ShellContext shell)
    {
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(shell);

        // Both lists are cleared together so that row i of the popup and _targets[i] always name
        // the same target.
        menu.Clear();
        _targets.Clear();

        var window = shell.Window;
        var current = shell.Workspace.InspectTarget(window.Id).Id;

        Add(menu, window.Id, shell.Text(L.Window.InspectHere), current);
        // On Main itself the first row already targets Main, so it is not offered twice.
        if (!window.IsMain)
        {
            Add(menu, WindowId.Main, shell.Text(L.Tab.MainWindow), current);
        }

        foreach (var other in shell.Workspace.Windows)
        {
            // This window and Main already have rows; a second row for either would leave IdOf
            // finding only the first.
            if (ReferenceEquals(other, window) || other.IsMain)
            {
                continue;
            }

            Add(menu, other.Id, shell.Text(L.Tab.IntoWindow(shell.WindowName(other))), current);
        }
    }

    /// <summary>Carries out a chosen item; false for an id that is not this tree's.</summary>
    public bool Run(ShellContext shell, int id)
    {
        ArgumentNullException.ThrowIfNull(shell);

        var index = id - _first;
        // Ids outside this range are not this group's; ids are only meaningful for the most recent
        // Fill.
        if (index < 0 || index >= _targets.Count)
        {
            return false;
        }

        shell.Workspace.SetInspectIn(shell.Window.Id, _targets[index]);
        return true;
    }

    /// <summary>
    /// The id this tree's popup gave the row for <paramref name="target"/> — -1 if it offers no such row.
    /// </summary>
    public int IdOf(WindowId target)
    {
        var index = _targets.IndexOf(target);
        return index < 0 ? -1 : _first + index;
    }

    private void Add(PopupMenu menu, WindowId target, string text, WindowId current)
    {
        // The id is taken from the count before adding, so ids count up from _first with no gaps.
        var id = _first + _targets.Count;
        _targets.Add(target);
        menu.AddRadioCheckItem(text, id);
        // SetItemChecked takes an item index, not an id, hence the GetItemIndex lookup.
        menu.SetItemChecked(menu.GetItemIndex(id), target == current);
    }
}
