using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Accounts;

/// <summary>
/// Everything the account-security surface needs, gathered in one object so
/// every place that shows it constructs it the same way
/// (see <see cref="AccountSecurity"/>).
/// </summary>
/// <param name="Session">The signed-in session — the source of the account.</param>
/// <param name="Account">The account endpoints.</param>
/// <param name="TwoFactor">The two-factor endpoints.</param>
/// <param name="Reactor">The shell's reactor, so every state here lives on the UI thread.</param>
/// <param name="Main">Where post-await work hops back to.</param>
/// <param name="Log">The log every failure is recorded to.</param>
public sealed record AccountSecurityOptions(
    ClientSession Session,
    IAccountGateway Account,
    ITwoFactorGateway TwoFactor,
    Reactor Reactor,
    IMainThread Main,
    ClientLog Log);
