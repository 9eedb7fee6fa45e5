namespace AlteTor.Workspace;

/// <summary>
/// What is collapsed, by what a saved layout names: a zone's side, a floating group's stable id.
/// </summary>
public sealed record SavedCollapse(IReadOnlyList<ZoneSide> Zones, IReadOnlyList<GroupId> Floating);
