using AlteTor.Api.Premium;
using AlteTor.Core;

namespace AlteTor.App.Premium;

/// <summary>
/// One premium read over the account it follows: where the read
/// is, the plan it last saw, the last failure, and what a page
/// hand-off is saying. Not the badge, which is kept separately.
/// </summary>
/// <param name="Load">
/// Where the account read is in its lifecycle.
/// </param>
/// <param name="Status">
/// The plan the server last described; null until a read succeeds.
/// </param>
/// <param name="Error">
/// The failure of the last read or page request that failed;
/// cleared when a new one starts.
/// </param>
/// <param name="AwaitingSince">
/// When the account page was last handed out; null once a plan
/// change is heard or the followed account changes.
/// </param>
/// <param name="Opening">
/// Whether a page hand-off is in flight, so a second request is not
/// piled onto the first.
/// </param>
public sealed record PremiumView(
    PremiumLoad Load,
    PremiumStatus? Status,
    AppError? Error,
    DateTimeOffset? AwaitingSince,
    bool Opening)
{
    /// <summary>
    /// The account with nothing known about it.
    /// </summary>
    public static PremiumView Idle { get; } = new(
        PremiumLoad.Idle,
        Status: null,
        Error: null,
        AwaitingSince: null,
        Opening: false);
}
