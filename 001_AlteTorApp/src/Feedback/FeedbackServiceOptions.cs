using AlteTor.Api.Auth;
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;

namespace AlteTor.App.Feedback;

/// <summary>What the feedback service is built from, on the platform the app runs on.</summary>
/// <param name="Gateway">The feedback calls.</param>
/// <param name="Store">Where the draft, its captures and the outbox are kept.</param>
/// <param name="Encoder">Turns a screenshot and its edits into an upload.</param>
/// <param name="OffMain">Runs the blocking file work away from the main thread.</param>
/// <param name="Account">The account signed in, or null.</param>
/// <param name="Connection">The live connection; reaching Connected retries what waits.</param>
/// <param name="Reactor">Where the views are kept.</param>
/// <param name="Main">Work comes back here before it is shown.</param>
/// <param name="Time">The clock of the save delay, the retries and the queued times.</param>
/// <param name="Log">Where a failure goes.</param>
public sealed record FeedbackServiceOptions(
    IFeedbackGateway Gateway,
    IFeedbackStore Store,
    IShotEncoder Encoder,
    Func<Action, Task> OffMain,
    IReadOnlyState<Account?> Account,
    IReadOnlyState<RealtimeStatus> Connection,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time,
    ClientLog Log)
{
    /// <summary>The log of the run that crashed before this one; null when there is none to attach.</summary>
    public ICrashedRunLog? CrashedRun { get; init; }
}
