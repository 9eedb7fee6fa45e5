namespace AlteTor.Workspace;

/// <summary>
/// The persisted shape of a side zone: its side, size, collapsed flag and the
/// root node of its layout tree.
/// </summary>
public sealed record SavedZone(ZoneSide Side, double Size, bool Collapsed, SavedNode Root);

/// <summary>
/// Polymorphic node shape.
/// </summary>
public abstract record SavedNode
{
    /// <summary>
    /// Private protected keeps derivation inside this assembly, so the node kinds are limited to
    /// those declared here, such as SavedGroup and SavedSplit.
    /// </summary>
    private protected SavedNode()
    {
    }
}

public sealed record SavedGroup(
    GroupId Id,
    GroupRole Role,
    IReadOnlyList<SavedTab> Tabs,
    int Active,
    LinkGroup Link) : SavedNode;

public sealed record SavedSplit(
    SplitAxis Axis,
    IReadOnlyList<SavedNode> Children,
    IReadOnlyList<double> Sizes) : SavedNode;

/// <summary>
/// A placed panel and its view state.
/// </summary>
public sealed record SavedTab(
    PanelAddress Address,
    bool Pinned,
    bool Preview,
    PanelState? State = null);

public sealed record SavedFloating(
    SavedGroup Group,
    LogicalRect Bounds,
    bool Collapsed,
    ZoneSide? Home);
