using AlteTor.App.Selection;
using AlteTor.Domain;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// What a list's rows do when they are picked: replace the selection,
/// add to it, or take a run out — and, for any of them, take the
/// inspector with it.
/// <para>
/// Two lists on this desk need exactly this, with exactly this rule, so
/// the rule is one atom they share rather than two copies that could
/// drift: a plain click is one thing, ctrl adds another, shift picks up
/// the run from the last one touched.
/// </para>
/// </summary>
public sealed class RowSelection
{
    private readonly ShellContext _shell;
    private readonly Func<LinkGroup> _link;
    private readonly Action<EntitySelection> _share;
    /// <summary>
    /// Add only appends and nothing here removes, so a row added twice appears twice in Order.
    /// </summary>
    private readonly List<StageListRow> _rows = [];

    /// <summary>
    /// The anchor for shift: it is set where the last plain or ctrl click
    /// landed, and a shift click leaves it where it was — so clicking on
    /// down the list keeps extending the same run.
    /// </summary>
    private EntityRef? _anchor;

    public EntitySelection Current { get; private set; } = EntitySelection.Empty;

    public RowSelection(ShellContext shell, Func<LinkGroup> link, Action<EntitySelection> share)
    {
        _shell = shell;
        _link = link;
        _share = share;
    }

    /// <summary>The rows this selector keeps, in list order.</summary>
    public IReadOnlyList<StageListRow> Rows => _rows;

    /// <summary>
    /// Tracks the row, brings it into the current selection (a second
    /// list's click mustn't leave this one out), and hooks it up.
    /// </summary>
    public void Add(StageListRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        _rows.Add(row);
        // A row added late is marked from the existing selection, so it agrees with rows already
        // shown.
        row.Selected = Current.Contains(row.Entity);
    }

    /// <summary>
    /// A row picked: replaces the selection, adds to it, or takes a
    /// run out — and, with the default reactions, takes the
    /// inspector with it. A ctrl or shift pick leaves the inspector at
    /// the row the last plain pick inspected, the way an editor
    /// leaves the last thing you opened there while you gather more.
    /// </summary>
    public void Click(StageListRow row, bool ctrl, bool shift, bool fly)
    {
        ArgumentNullException.ThrowIfNull(row);

        var entity = row.Entity;
        EntitySelection chosen;

        // Ctrl takes precedence when shift is also held. It toggles the row and moves the anchor
        // to it.
        if (ctrl)
        {
            chosen = Current.Toggled(entity);
            _anchor = entity;
        }
        else if (shift && _anchor is { } anchor)
        {
            // The anchor stays put, so further shift clicks resize the same run. Without an
            // anchor, shift falls through to a plain pick, which sets one.
            chosen = EntitySelection.Range(Order(), anchor, entity);
        }
        else
        {
            chosen = EntitySelection.Of(entity);
            _anchor = entity;
        }

        // Current and the row marks change before the stage and the share hear of it, so anything
        // they call back into sees the new selection.
        Show(chosen);
        _shell.HighlightOnStage(chosen);
        _share(chosen);

        // Ctrl and shift picks leave the inspector and the camera where they are.
        if (ctrl || shift)
        {
            return;
        }

        // The link is read at click time, so the inspector always gets the group in effect now.
        _shell.Inspect(row.Target, _link());

        if (fly)
        {
            _shell.Stage.FlyTo(row.Target);
        }
    }

    /// <summary>
    /// Re-marks the rows for a selection made elsewhere — the other list
    /// here, or a click on the stage — without touching the inspector,
    /// the stage's marks, or this selector's share.
    /// </summary>
    public void Show(EntitySelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        Current = selection;

        foreach (var row in _rows)
        {
            // Rows outside the new selection are unmarked as well, not only the chosen ones
            // marked.
            row.Selected = selection.Contains(row.Entity);
        }
    }

    /// <summary>
    /// This selector's own rows, in list order — shift's answer for a
    /// run is within this list, not across the two sharing it.
    /// </summary>
    private List<EntityRef> Order()
    {
        var order = new List<EntityRef>(_rows.Count);

        foreach (var row in _rows)
        {
            order.Add(row.Entity);
        }

        return order;
    }
}
