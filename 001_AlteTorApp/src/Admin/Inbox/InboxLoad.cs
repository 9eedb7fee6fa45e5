namespace AlteTor.App.Admin.Inbox;

/// <summary>Phases: never opened, fetching, arrived, or failed.</summary>
public enum InboxLoad
{
    /// <summary>
    /// Idle is the zero value, so a default-constructed state reads as never opened.
    /// </summary>
    Idle,
    Loading,
    Ready,
    Failed,
}
