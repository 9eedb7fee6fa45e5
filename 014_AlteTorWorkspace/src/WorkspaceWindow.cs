namespace AlteTor.Workspace;

/// <summary>One live window of the workspace: its arrangement and the settings it is saved with
/// (the live form of <see cref="SavedWindow"/>).</summary>
public sealed class WorkspaceWindow
{
    internal WorkspaceWindow(WindowId id, WindowLayout layout)
    {
        Id = id;
        Layout = layout;
    }

    public WindowId Id { get; }
    public bool IsMain => Id == WindowId.Main;
    /// <summary>The window's arrangement; the same object for as long as the window is open.</summary>
    public WindowLayout Layout { get; }
    /// <summary>Where the window is on screen, in pixels; empty until the window reports it.</summary>
    public ScreenRect Bounds { get; internal set; }
    public WindowMode Mode { get; internal set; }
    /// <summary>How the window runs its stage. The main window always runs its own.</summary>
    public StageSetting Stage { get; internal set; }
    /// <summary>The link group the window's stage shares its selection with.</summary>
    public LinkGroup StageLink { get; internal set; }
    public bool KeepInFront { get; internal set; }
    /// <summary>The place name of a temporary window (a replayed place), or null for the player's own.</summary>
    public string? Temporary { get; internal set; }
    /// <summary>The stage's view and camera as last kept, restored when the window opens again.</summary>
    public StageState? StageView { get; set; }
    public StageState? StageCamera { get; set; }

    /// <summary>The window other than this one its inspections open in, or null for here.</summary>
    internal WindowId? InspectIn { get; set; }
    /// <summary>A window opened for the stage alone.</summary>
    internal bool StageOnly { get; set; }

    /// <summary>The window's saved form.</summary>
    internal SavedWindow Save() => new(Id, Bounds, Stage, StageOnly, InspectIn, StageLink, KeepInFront,
        Layout.Save(), Mode, StageView, StageCamera);

    /// <summary>Takes the settings of a saved window; the arrangement is restored apart.</summary>
    internal void Take(SavedWindow saved)
    {
        Bounds = saved.Bounds;
        Mode = saved.Mode;
        Stage = saved.Stage;
        StageOnly = saved.StageOnly;
        InspectIn = saved.InspectIn;
        StageLink = saved.StageLink;
        KeepInFront = saved.KeepInFront;
        StageView = saved.StageView;
        StageCamera = saved.StageCamera;
    }
}
