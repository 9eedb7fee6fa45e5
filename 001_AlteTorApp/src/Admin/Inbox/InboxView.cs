using AlteTor.Core;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// The inbox list state the feedback screen listens to: load status, active filter, the loaded
/// lines, whether <see cref="HasMore"/> pages remain, and the last error.
/// </summary>
public sealed record InboxView(
    InboxLoad Load,
    InboxFilter Filter,
    IReadOnlyList<Api.Admin.TeamFeedbackLine> Lines,
    bool HasMore,
    AppError? Error)
{
    /// <summary>
    /// Starting state before any load; one shared instance serves, since the record is immutable.
    /// </summary>
    public static InboxView Idle { get; } = new(InboxLoad.Idle, InboxFilter.None, [], false, null);
}
