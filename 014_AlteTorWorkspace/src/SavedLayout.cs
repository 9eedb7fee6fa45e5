namespace AlteTor.Workspace;

/// <summary>
/// A saved layout, usable at runtime without a round trip through a file.
/// </summary>
public sealed record SavedLayout(
    IReadOnlyList<SavedZone> Zones,
    IReadOnlyList<SavedFloating> Floating,
    GroupId? Focused,
    GroupId? Maximized,
    SavedCollapse? Collapse = null)
{
    /// <summary>An empty layout: no zones, no floating groups, nothing focused or maximized.</summary>
    public static SavedLayout Empty { get; } = new([], [], null, null);

    /// <summary>Every address the layout uses; an entrypoint checks these before anything is created.</summary>
    public IReadOnlyList<PanelAddress> Addresses =>
        [.. AllGroups.SelectMany(group => group.Tabs).Select(tab => tab.Address)];

    /// <summary>Every group: those in zones first, then the floating ones.</summary>
    public IReadOnlyList<SavedGroup> AllGroups =>
        [.. Zones.SelectMany(zone => Groups(zone.Root)), .. Floating.Select(floating => floating.Group)];

    /// <summary>
    /// Children are walked depth-first in order, so AllGroups keeps the saved order. A node that is
    /// neither a group nor a split adds nothing.
    /// </summary>
    private static IEnumerable<SavedGroup> Groups(SavedNode node) => node switch
    {
        SavedGroup group => [group],
        SavedSplit split => split.Children.SelectMany(Groups),
        _ => []
    };
}
