/*
 * Turns feedback origin details and a window layout into plain records made of strings, numbers,
 * flags and nested lists. WindowPlace.Of walks the layout: each zone with a root becomes a
 * ZonePlace, and each floating window becomes a FloatingPlace with its bounds split into four
 * numbers. NodePlace.Of rebuilds the zone's node tree recursively, and FactCodes.Of turns each
 * stage, side and axis value into a string.
 */
using System.Runtime.InteropServices;
using AlteTor.Core;
using AlteTor.Update;
using AlteTor.Workspace;

namespace AlteTor.App.Feedback;

public sealed record OriginPlace(bool AfterCrash, string? ErrorCode)
{
    public static OriginPlace Of(FeedbackOrigin origin)
    {
        // A null origin throws before any field is read.
        ArgumentNullException.ThrowIfNull(origin);
        return new(origin.AfterCrash, origin.ErrorCode);
    }
}

public sealed record WindowPlace(
    string Id, string Stage, IReadOnlyList<ZonePlace> Zones,
    IReadOnlyList<FloatingPlace> Floating, string? FocusedGroup,
    string? MaximizedGroup, bool CollapsedAll)
{
    public static WindowPlace Of(string id, WindowLayout layout, StageSetting stage = StageSetting.SameAsSource)
    {
        // A null, empty or all-whitespace id throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(layout);
        return new(
            id, FactCodes.Of(stage),
            [.. layout.Zones.Where(zone => zone.Root is not null).Select(zone =>
                new ZonePlace(FactCodes.Of(zone.Side), zone.Size, zone.Collapsed, zone.Sticky, NodePlace.Of(zone.Root!)))],
            [.. layout.Floating.Select(floating => new FloatingPlace(
                GroupPlace.Of(floating.Group), floating.Bounds.X, floating.Bounds.Y,
                floating.Bounds.Width, floating.Bounds.Height, floating.Collapsed))],
            layout.FocusedGroupId?.ToString(),
            layout.MaximizedGroupId?.ToString(),
            layout.CollapsedAll);
    }
}

public sealed record ZonePlace(string Side, double Size, bool Collapsed, bool Sticky, NodePlace Root);

/// <summary>
/// Each property carries a JsonIgnore, so System.Text.Json leaves out any that is null: leaf nodes
/// write only Group, and split nodes write only Axis, Sizes and Children.
/// </summary>
public sealed record NodePlace
{
    public NodePlace(
        GroupPlace? Group,
        string? Axis,
        IReadOnlyList<double>? Sizes,
        IReadOnlyList<NodePlace>? Children)
    {
        this.Group = Group;
        this.Axis = Axis;
        this.Sizes = Sizes;
        this.Children = Children;
    }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public GroupPlace? Group { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Axis { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<double>? Sizes { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NodePlace>? Children { get; init; }

    public void Deconstruct(
        out GroupPlace? Group,
        out string? Axis,
        out IReadOnlyList<double>? Sizes,
        out IReadOnlyList<NodePlace>? Children)
    {
        Group = this.Group;
        Axis = this.Axis;
        Sizes = this.Sizes;
        Children = this.Children;
    }

    /// <summary>
    /// For example, a Split holding two TabGroups becomes one node with an Axis code, a copy of its
    /// Sizes, and two leaf Children. Any other node type throws ArgumentOutOfRangeException.
    /// </summary>
    public static NodePlace Of(LayoutNode node) => node switch
    {
        TabGroup group => new NodePlace(GroupPlace.Of(group), null, null, null),
        Split split => new NodePlace(
            null, FactCodes.Of(split.Axis),
            [.. split.Sizes],
            [.. split.Children.Select(Of)]),
        _ => throw new ArgumentOutOfRangeException(nameof(node), node, null),
    };
}
