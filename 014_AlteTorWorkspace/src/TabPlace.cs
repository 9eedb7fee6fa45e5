namespace AlteTor.Workspace;

/// <summary>Where a <see cref="StashedTab"/> lands when reshown.</summary>
/// <remarks>
/// A closable tab keeps the address of what was around it: the group's id and
/// its index in the group, the pane the group sat beside and the edge of it,
/// or the zone edge a solo group used.
/// </remarks>
public abstract record TabPlace
{
    /// <summary>
    /// Private, so code outside this record cannot chain to this constructor, while the nested
    /// records can because nested types see private members. New kinds of place are therefore added
    /// here, beside the five shown.
    /// </summary>
    private TabPlace() { }

    /// <summary>The id of the group a tab rejoins at <see cref="Index"/>.</summary>
    public sealed record InGroup(GroupId Group, int Index) : TabPlace;

    /// <summary>
    /// The id of the pane the group was beside when its last tab closed, and the
    /// edge of it the group sat on.
    /// </summary>
    public sealed record Beside(GroupId Group, SplitEdge Edge) : TabPlace;

    /// <summary>The edge of the zone a solo group used to anchor on.</summary>
    public sealed record ZoneEdge(ZoneSide Side) : TabPlace;

    /// <summary>A solo group with nothing to return to, at the zone edge it was anchored to.</summary>
    public sealed record InZone(ZoneSide Side) : TabPlace;

    /// <summary>A group that was never docked; the tab floats at its recorded bounds.</summary>
    public sealed record Floating(LogicalRect Bounds) : TabPlace;
}
