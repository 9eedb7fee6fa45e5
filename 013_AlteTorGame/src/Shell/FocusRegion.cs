using System;
using System.Collections.Generic;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell;

/// <summary>What kind of place a <see cref="FocusRegion"/> is.</summary>
public enum FocusRegionKind
{
    Stage,
    Group,
    Handle,
    Chip,
    StatusBar,
}

/// <summary>
/// One stop of the F6 cycle: the stage, a tab group, a collapsed zone's handle, a collapsed
/// floating group's chip, or the status bar. Equal stops compare equal, so an order can be
/// searched for the one that has focus.
/// </summary>
public sealed record FocusRegion(FocusRegionKind Kind, GroupId? Group = null, ZoneSide? Side = null)
{
    public static FocusRegion Stage { get; } = new(FocusRegionKind.Stage);

    public static FocusRegion StatusBar { get; } = new(FocusRegionKind.StatusBar);

    public static FocusRegion OfGroup(GroupId group) => new(FocusRegionKind.Group, group);

    public static FocusRegion Handle(ZoneSide side) => new(FocusRegionKind.Handle, Side: side);

    public static FocusRegion Chip(GroupId group) => new(FocusRegionKind.Chip, group);
}

/// <summary>
/// The order F6 walks a window's regions in: the stage, the docked groups, the collapsed zones'
/// handles, the floating groups, their chips, and the status bar last. A maximized group stands
/// alone before the status bar.
/// </summary>
public static class FocusOrder
{
    /// <summary>Every region the window shows now, in cycle order. Never empty: the status bar is always there.</summary>
    public static IReadOnlyList<FocusRegion> Of(WindowLayout layout, bool stage)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var geometry = layout.Geometry;
        var order = new List<FocusRegion>();
        if (layout.MaximizedGroupId is { } maximized)
        {
            order.Add(FocusRegion.OfGroup(maximized));
        }
        else
        {
            // A stage that is turned off is not a place to land.
            if (stage) order.Add(FocusRegion.Stage);
            // Groups of a collapsed zone count only while it is peeked or shown over the stage.
            foreach (var group in layout.Groups)
                if (geometry.Groups.ContainsKey(group.Id)) order.Add(FocusRegion.OfGroup(group.Id));
            foreach (var side in geometry.Handles.Keys) order.Add(FocusRegion.Handle(side));
            foreach (var (id, _) in geometry.Floating) order.Add(FocusRegion.OfGroup(id));
            foreach (var floating in layout.Floating)
                if (floating.Collapsed) order.Add(FocusRegion.Chip(floating.Group.Id));
        }
        order.Add(FocusRegion.StatusBar);
        return order;
    }

    /// <summary>
    /// The region after <paramref name="current"/>, or before it going back, wrapping at either
    /// end. From nowhere, or from a region the window no longer shows, the cycle starts at the
    /// first region (the last going back).
    /// </summary>
    public static FocusRegion Next(WindowLayout layout, FocusRegion? current, bool back, bool stage)
    {
        var order = Of(layout, stage);
        var index = current is null ? -1 : IndexOf(order, current);
        if (index < 0) return back ? order[^1] : order[0];
        return order[(index + (back ? order.Count - 1 : 1)) % order.Count];
    }

    /// <summary>True when the next step from <paramref name="current"/> would wrap past this window's edge.</summary>
    public static bool Wraps(WindowLayout layout, FocusRegion? current, bool back, bool stage)
    {
        if (current is null) return false;
        var order = Of(layout, stage);
        var index = IndexOf(order, current);
        return index >= 0 && index == (back ? 0 : order.Count - 1);
    }

    private static int IndexOf(IReadOnlyList<FocusRegion> order, FocusRegion region)
    {
        for (var i = 0; i < order.Count; i++)
            if (order[i] == region) return i;
        return -1;
    }
}
