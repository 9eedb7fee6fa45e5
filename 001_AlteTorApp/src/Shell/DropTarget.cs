using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>Where a dragged tab would land right now. The renderer draws the
/// matching preview; the drop commits the paired <see cref="TabPlace"/>.</summary>
public abstract record DropTarget
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the set of targets is fixed
    /// and a switch over them can cover every case.
    /// </summary>
    private DropTarget() { }

    /// <summary>The placement this target commits.</summary>
    public abstract TabPlace Place { get; }

    /// <summary>The window the preview and the drop live in, or <c>null</c>
    /// for one that will be newly created.</summary>
    public abstract WindowId? Window { get; }

    /// <summary>Reordering within a group, <c>index</c> == <c>Place</c>'s
    /// index. <c>Scroll</c> carries the rail's horizontal offset into the
    /// renderer's geometry lookup so the markers land where the tabs draw.</summary>
    public sealed record Slot(
        WindowId InWindow, GroupId Group, int Index,
        LogicalRect Marker, int Scroll) : DropTarget
    {
        public override TabPlace Place => new TabPlace.InGroup(Group, Index);
        public override WindowId? Window => InWindow;
    }

    /// <summary>The middle of a group: add as a tab.</summary>
    public sealed record Join(WindowId InWindow, GroupId Group, LogicalRect Preview)
        : DropTarget
    {
        /// <summary>
        /// Join has no index of its own, so int.MaxValue is passed as the index instead of a real
        /// slot position.
        /// </summary>
        public override TabPlace Place => new TabPlace.InGroup(Group, int.MaxValue);
        public override WindowId? Window => InWindow;
    }

    /// <summary>An edge of a group: split it.</summary>
    public sealed record Split(
        WindowId InWindow, GroupId Group, SplitEdge Edge, LogicalRect Preview)
        : DropTarget
    {
        public override TabPlace Place => new TabPlace.Beside(Group, Edge);
        public override WindowId? Window => InWindow;
    }

    /// <summary>A window edge: a brand new top level group.</summary>
    public sealed record Dock(
        WindowId InWindow, ZoneSide Side, LogicalRect Preview, bool IntoZone)
        : DropTarget
    {
        /// <summary>
        /// IntoZone picks between a placement in the zone on that side and one at its edge, and the
        /// preview is the same either way.
        /// </summary>
        public override TabPlace Place => IntoZone
            ? new TabPlace.InZone(Side)
            : new TabPlace.ZoneEdge(Side);
        public override WindowId? Window => InWindow;
    }

    /// <summary>Floating in a window's client area.</summary>
    public sealed record Float(WindowId InWindow, LogicalRect Bounds) : DropTarget
    {
        public override TabPlace Place => new TabPlace.Floating(Bounds);
        public override WindowId? Window => InWindow;
    }

    /// <summary>The pointer left every window: the tab becomes one of its own.</summary>
    public sealed record NewWindow(ScreenRect Bounds) : DropTarget
    {
        /// <summary>
        /// No placement exists before the new window does, so Place is null here, as Window is.
        /// </summary>
        public override TabPlace? Place => null;
        public override WindowId? Window => null;
    }
}
