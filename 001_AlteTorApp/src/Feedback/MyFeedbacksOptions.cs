using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

/// <summary>The options for the player's own feedback list.</summary>
/// <param name="Gateway">The feedback calls.</param>
/// <param name="AccountId">Gives the id of the account that is signed in.</param>
/// <param name="Reactor">Where the view is kept.</param>
/// <param name="Main">Gateway work comes back here before it is shown.</param>
/// <param name="Log">Where a failure goes.</param>
public sealed record MyFeedbacksOptions(
    IFeedbackGateway Gateway,
    Func<string> AccountId,
    Reactor Reactor,
    IMainThread Main,
    ClientLog Log);
