namespace AlteTor.Workspace;

/// A tab in a group: one panel shown in the layout.
public sealed class Tab
{
    internal Tab(PanelId id, PanelAddress address)
    {
        Id = id;
        Address = address;
    }

    public PanelId Id { get; }
    public PanelAddress Address { get; internal set; }
    public bool Pinned { get; internal set; }
    public bool Preview { get; internal set; }
    public bool Dirty { get; internal set; }
    /// <summary>
    /// Unlike the other members, State can be set from outside this assembly.
    /// </summary>
    public PanelState State { get; set; }
}

/// A node of the tiled layout tree: a tab group or a split.
public abstract class LayoutNode
{
    /// <summary>
    /// Only types in this assembly can derive, so outside code cannot add kinds of node.
    /// </summary>
    private protected LayoutNode()
    {
    }
}

/// A Window Pane in the logical tree — the tiled part of the window (part 4.2, part 10.1).
public sealed class TabGroup : LayoutNode
{
    internal List<Tab> TabList { get; } = new();

    internal TabGroup(GroupId id, GroupRole role = GroupRole.None)
    {
        Id = id;
        Role = role;
    }

    public GroupId Id { get; }
    public GroupRole Role { get; internal set; }
    public LinkGroup LinkGroup { get; internal set; }
    public IReadOnlyList<Tab> Tabs => TabList;
    public PanelId? ActiveId { get; internal set; }
    /// <summary>
    /// This is null both when no tab is active and when ActiveId names a tab no longer in the
    /// group.
    /// </summary>
    public Tab? Active => ActiveId is { } id ? TabList.Find(tab => tab.Id == id) : null;

    /// <summary>
    /// The answer is -1 when no tab has this id.
    /// </summary>
    internal int IndexOf(PanelId id) => TabList.FindIndex(tab => tab.Id == id);
}

/// A Split: its children share the space in proportion to their sizes (part 4.3, part 10.1).
public sealed class Split : LayoutNode
{
    internal List<LayoutNode> ChildList { get; } = new();
    /// <summary>
    /// Each child's share is its size over the sum of sizes: sizes 1 and 3 give a quarter and three
    /// quarters.
    /// </summary>
    internal List<double> SizeList { get; } = new();

    internal Split(SplitAxis axis) => Axis = axis;

    public SplitAxis Axis { get; }
    public IReadOnlyList<LayoutNode> Children => ChildList;
    public IReadOnlyList<double> Sizes => SizeList;
}

/// A docking zone of the window (part 4.4, part 10.1).
public sealed class Zone
{
    internal Zone(ZoneSide side, double size)
    {
        Side = side;
        Size = size;
    }

    public ZoneSide Side { get; }

    /// The size along the zone's axis: width for left and right, height for bottom.
    public double Size { get; internal set; }

    /// A collapsed zone is reduced to its rail; its panels stay mounted.
    public bool Collapsed { get; internal set; }

    public bool Sticky { get; internal set; }

    /// The tiled layout of the zone, or null when the zone is empty.
    public LayoutNode Root { get; internal set; }

    /// <summary>
    /// Empty and collapsed are separate states. A collapsed zone can still hold panels, and an
    /// empty zone is never expanded.
    /// </summary>
    public bool IsEmpty => Root is null;

    /// True while the zone's tiled area is shown.
    public bool IsExpanded => Root is not null && !Collapsed;

    /// <summary>
    /// Bottom is not vertical, so for it Size is a height.
    /// </summary>
    public bool IsVertical => Side is ZoneSide.Left or ZoneSide.Right;
}

/// A window floating above the tiled area (part 4.5, part 10.1).
public sealed class FloatingGroup
{
    internal FloatingGroup(TabGroup group, LogicalRect bounds)
    {
        Group = group;
        Bounds = bounds;
    }

    public TabGroup Group { get; }
    public LogicalRect Bounds { get; internal set; }
    public bool Collapsed { get; internal set; }

    /// The last docked zone, used when the group is redocked (part 3.12).
    public ZoneSide? Home { get; internal set; }
}
