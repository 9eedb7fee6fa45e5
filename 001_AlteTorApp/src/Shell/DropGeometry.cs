namespace AlteTor.App.Shell;

using AlteTor.Workspace;

/// <summary>A drop target group's logical frame, header strip, stacked tab slots and floating flag.</summary>
public sealed record DropGroup(
    GroupId Id,
    LogicalRect Bounds,
    LogicalRect Strip,
    IReadOnlyList<LogicalRect> Tabs,
    bool Floating);

/// <summary>A drop target window's overlay frame, applied scale, empty-area rect, groups and zone rects.</summary>
public sealed record DropWindow(
    WindowId Id,
    ScreenRect Bounds,
    double Scale,
    LogicalRect Content,
    IReadOnlyList<DropGroup> Groups,
    IReadOnlyDictionary<ZoneSide, LogicalRect> Handles,
    IReadOnlyDictionary<ZoneSide, LogicalRect>? Docks = null)
{
    /// <summary>Converts a screen point to this window's logical coordinates at its applied scale.</summary>
    public LogicalPoint ToLogical(ScreenPoint point) => new(
        (point.X - this.Bounds.X) / this.Scale,
        (point.Y - this.Bounds.Y) / this.Scale);
}
