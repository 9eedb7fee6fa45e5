using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Accounts;

/// <summary>
/// The dependencies a delete-my-account flow needs - gathered once so they
/// cannot be handed to it in a wrong order.
/// </summary>
public sealed record AccountDeletionOptions(
    ClientSession Session,
    IAccountGateway Account,
    AccountSecurity Security,
    Reactor Reactor,
    IMainThread Main,
    ClientLog Log);
