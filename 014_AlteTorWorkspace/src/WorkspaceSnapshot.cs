/*
 * Immutable records hold a saved workspace: its windows and closed entries. A snapshot finds its
 * main window and makes copies with the closed entries emptied or the stage cameras cleared,
 * leaving itself unchanged.
 */
namespace AlteTor.Workspace;

public sealed record SavedWindow(
    WindowId Id,
    ScreenRect Bounds,
    StageSetting Stage,
    bool StageOnly,
    WindowId? InspectIn,
    LinkGroup StageLink,
    bool KeepInFront,
    SavedLayout Layout,
    WindowMode Mode = WindowMode.Normal,
    StageState? StageView = null,
    StageState? StageCamera = null)
{
    public bool IsMain => Id == WindowId.Main;
}

public sealed record WorkspaceSnapshot(IReadOnlyList<SavedWindow> Windows, IReadOnlyList<ClosedEntry> Closed)
{
    /// <summary>
    /// Takes the first matching window if several share the main id, and throws when none does.
    /// </summary>
    public SavedWindow Main => Windows.FirstOrDefault(window => window.IsMain)
        ?? throw new InvalidOperationException("A workspace always has its main window.");

    public WorkspaceSnapshot WithoutClosed() => this with { Closed = [] };

    /// <summary>The same layout with the stage camera of every window cleared.</summary>
    public WorkspaceSnapshot WithoutCameras()
        => this with { Windows = [.. Windows.Select(window => window with { StageCamera = null })] };
}
