using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin;

/// <summary>
/// The announcements view's state: the load, the page when it
/// holds, whether a send is flying. Deliberately free of composer state — typed
/// text is the view's own and lost when it closes.
/// </summary>
public sealed record AnnouncementsView(
    AdminLoad Load,
    IReadOnlyList<AnnouncementInfo> Announcements,
    bool Sending,
    AppError? Error)
{
    /// <summary>
    /// A shared starting value with an empty list rather than null, no send in flight and no error.
    /// </summary>
    public static AnnouncementsView Idle { get; } = new(AdminLoad.Idle, Array.Empty<AnnouncementInfo>(), false, null);
}
