namespace AlteTor.App.Feedback;

/// <summary>
/// Where all of this client was when a report was sent: every window's layout, the stages shown in them, the
/// one selection reported, the clocks, and the player's last commands. The team's desk replays it from here.
/// </summary>
public sealed record FeedbackPlace(
    IReadOnlyList<WindowPlace> Windows,
    IReadOnlyList<StagePlace> Stages,
    SelectionPlace? Selection,
    ClocksPlace Clocks,
    IReadOnlyList<string> Trail);

/// <summary>
/// The three clocks side by side: the universe time in milliseconds (null until it is known) and whether it
/// stands still, the server's time (null until synchronised) and this machine's, both in UTC.
/// </summary>
public sealed record ClocksPlace(long? UniverseUt, bool Paused, DateTimeOffset? Server, DateTimeOffset Local)
{
    /// <summary>Both times are put in UTC, so the report compares them without their offsets.</summary>
    public static ClocksPlace Of(long? nowUt, bool paused, DateTimeOffset? server, DateTimeOffset local) =>
        new(nowUt, paused, server?.ToUniversalTime(), local.ToUniversalTime());
}
