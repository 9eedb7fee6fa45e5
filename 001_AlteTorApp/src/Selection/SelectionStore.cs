using AlteTor.Workspace;

namespace AlteTor.App.Selection;

/// <summary>
/// The current selection of every link group, and nothing else.
///
/// A panel tells its group what is selected, and every open panel in that group follows
/// it. Deliberately a store and not a publish/subscribe bus — there is exactly one
/// selection per group at a time, so the only correct answer to "several things are
/// selected at once" is "the last one wins", which a store gives for free by overwriting.
/// </summary>
public sealed class SelectionStore
{
    /// <summary>Groups a panel may follow. <see cref="LinkGroup.None"/> is not one of them.</summary>
    private static readonly LinkGroup[] Groups =
    [
        LinkGroup.A, LinkGroup.B, LinkGroup.C, LinkGroup.D,
    ];

    private readonly WorkspaceModel? _workspace;

    private readonly Dictionary<LinkGroup, EntitySelection> _selections = new();
    private readonly Dictionary<LinkGroup, object?> _sources = new();
    /// <summary>
    /// A list rather than a set keeps the order in which groups were first named. Selecting the
    /// same group again overwrites its selection without moving it in the order.
    /// </summary>
    private readonly List<LinkGroup> _pending = new();

    public SelectionStore(WorkspaceModel? workspace = null)
    {
        _workspace = workspace;

        // Every followable group starts Empty, so Of never returns null for them.
        foreach (var g in Groups)
        {
            _selections[g] = EntitySelection.Empty;
        }
    }

    public event Action<SelectionDelivery>? Delivered;

    /// <summary>The selection of <paramref name="group"/>, Empty when it has none.</summary>
    public EntitySelection Of(LinkGroup group) => _selections.GetValueOrDefault(group) ?? EntitySelection.Empty;

    /// <summary>
    /// Replace a group's selection and note that it has to be delivered. No event is
    /// raised here: this can be called from inside a reader of the workspace, and the
    /// deliveries have to wait for the shell to be outside it.
    /// </summary>
    public void Select(LinkGroup group, EntitySelection selection, object? source = null)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // None names no group, so selecting it is dropped, as in LinkFollow.Apply.
        if (group == LinkGroup.None)
        {
            return;
        }

        _selections[group] = selection;
        _sources[group] = source;

        if (!_pending.Contains(group))
        {
            _pending.Add(group);
        }
    }

    /// <summary>
    /// Deliver everything noted since the last call, once each and in the order the
    /// groups were first named. Called by the shell, never by the panels.
    /// </summary>
    public void Deliver()
    {
        if (_pending.Count == 0)
        {
            return;
        }

        // The list is copied and cleared before delivering. A Select made by a listener or during
        // Apply is then queued for the next Deliver instead of changing the list being walked.
        var pending = _pending.ToArray();
        _pending.Clear();

        foreach (var group in pending)
        {
            // The selection is read now, not when it was noted, so only the last one per group is
            // delivered.
            var delivery = new SelectionDelivery(group, _selections[group], _sources.GetValueOrDefault(group));

            // The panels of the group are moved before anything is told about the
            // selection, so a listener sees the layout it will be resolved against.
            if (_workspace is not null)
            {
                LinkFollow.Apply(_workspace, group, delivery.Selection);
            }

            Delivered?.Invoke(delivery);
        }
    }
}
