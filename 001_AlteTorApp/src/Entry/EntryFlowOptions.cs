using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;
using AlteTor.App.Startup;

namespace AlteTor.App.Entry;

/// <summary>
/// TwoFactor sits outside the positional parameters, so it is set with an initializer and stays
/// null when omitted.
/// </summary>
public sealed record EntryFlowOptions(
    StartupFlow Startup,
    ClientSession Session,
    IAuthGateway Auth,
    IRememberedEmail? Remembered,
    Func<string> InterfaceLocale,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time,
    ClientLog Log)
{
    /// <summary>
    /// The two-factor flow takes a second gateway rather than widening
    /// <see cref="Auth"/>.
    /// </summary>
    public ITwoFactorGateway? TwoFactor { get; init; }
}
