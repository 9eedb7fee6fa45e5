namespace AlteTor.App.Shell;

/// <summary>What one press of Escape undoes, first step first.</summary>
public enum EscapeStep
{
    /// <summary>
    /// Nothing is the zero value; the rest are in the order one Escape press undoes them.
    /// </summary>
    Nothing,
    CancelDrag,
    Panel,
    RestoreMaximized,
    HideOverStage,
    LeavePhotoMode,
    StopFollowing,
    ClearSelection,
}
