using AlteTor.Api.Premium;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Premium;

/// <summary>
/// The inputs the premium account owner reads from the rest of the
/// model. Nothing here is copied or owned beyond reading it.
/// </summary>
/// <param name="Gateway">
/// The premium calls the owner makes: reading the plan and asking
/// for the account page link.
/// </param>
/// <param name="Account">
/// Who is signed in. Only a logged account drives the owner; any
/// other kind, or none, moves it to no account.
/// </param>
/// <param name="SignedIn">
/// Whether a user has signed in; leaving signed-in clears the
/// owner.
/// </param>
/// <param name="Reactor">
/// The reactor the badge and view states and the following effect
/// are created on.
/// </param>
/// <param name="Main">
/// The thread the owner posts its reads to and hops call results
/// back onto.
/// </param>
/// <param name="Time">
/// The clock the awaiting window starts from, so it can be
/// substituted in tests.
/// </param>
public sealed record PremiumAccountOptions(
    IPremiumGateway Gateway,
    IReadOnlyState<Account?> Account,
    IReadOnlyState<bool> SignedIn,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time);
