/*
 * Records for closed tabs and windows, both deriving from ClosedEntry, which carries the close
 * time; a tab keeps its address, pin state and former place, and a window keeps its saved form.
 */
namespace AlteTor.Workspace;

public readonly record struct ClosedPlace(GroupId Group, int Index, ZoneSide? Side,
    LogicalRect? FloatingBounds,
    ZoneSide? FloatingHome = null,
    WindowId Window = default);

/// <summary>Common chronological shape for windows and internal Tabs.</summary>
public abstract record ClosedEntry(DateTimeOffset ClosedAt);

public sealed record ClosedTab(
    PanelAddress Address,
    bool Pinned,
    ClosedPlace Place,
    DateTimeOffset ClosedAt) : ClosedEntry(ClosedAt);

public sealed record ClosedWindow : ClosedEntry
{
    public IReadOnlyList<PanelAddress> Addresses { get; }
    public int TabCount => Addresses.Count;
    public SavedWindow Saved { get; }

    public ClosedWindow(SavedWindow saved, DateTimeOffset closedAt) : base(closedAt)
    {
        ArgumentNullException.ThrowIfNull(saved);
        Saved = saved;
        // Addresses is read from the saved layout once, here, and TabCount counts that list.
        Addresses = saved.Layout.Addresses;
    }
}
