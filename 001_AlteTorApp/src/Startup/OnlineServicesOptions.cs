using AlteTor.Api;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;
using AlteTor.Session;
using AlteTor.Update;

namespace AlteTor.App.Startup;

/// <summary>
/// Everything <see cref="OnlineServices" /> needs that only the launcher knows: where the API lives, which version this client reports, where
/// tokens are kept, how the files are checked over, and the presenter's tools for reacting, threading, timing and logging. A positional record:
/// <see cref="OnlineServices" /> reads the values, <see cref="Deconstruct" /> unpacks them.
/// </summary>
/// <param name="ApiOrigin">The public API's origin, <c>https://api.&lt;domain&gt;</c>.</param>
/// <param name="ClientVersion">The version this client reports and checks its files against, e.g. <c>0.4.0</c>.</param>
/// <param name="Vault">Where the session's tokens are kept.</param>
/// <param name="Updater">
/// Builds the launcher's file check once the session has its <see cref="ApiCaller" />.
/// </param>
/// <param name="Reactor">The values and effects this model keeps agreeing with.</param>
/// <param name="Main">Main-thread ownership.</param>
/// <param name="Time">When the availability and realtime pauses run out.</param>
/// <param name="Log">Redacted diagnostics.</param>
/// <param name="Random">The jitter behind the backoffs, as a value in <c>[0, 1)</c>.</param>
public sealed record OnlineServicesOptions(
    Uri ApiOrigin,
    string ClientVersion,
    ITokenVault Vault,
    Func<HttpClient, ApiCaller, IGameUpdater> Updater,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time,
    ClientLog Log,
    Func<double> Random)
{
    /// <summary>
    /// The server's clock, arranged by the launcher for the whole client and handed to <see cref="RealtimeChannel" />. Required, so no default
    /// keeps a second, unaligned copy of server time in the running composition.
    /// </summary>
    public required ServerClock ServerClock { get; init; }

    /// <summary>
    /// The universe's clock, arranged by the launcher and handed to <see cref="RealtimeChannel" />. Required, so no default keeps a second copy in
    /// the running composition.
    /// </summary>
    public required UniverseClock UniverseClock { get; init; }

    /// <summary>
    /// The handler the HTTP client sends over; <see langword="null" /> for the pipeline's default. Tests put the server in memory here.
    /// </summary>
    public HttpMessageHandler? Transport { get; init; }

    /// <summary>
    /// The socket transport the realtime connection goes over; <see langword="null" /> for <see cref="ClientWebSocketTransport" />,
    /// the platform's real one. Tests put the server in memory here.
    /// </summary>
    public IWebSocketTransport? WebSocketTransport { get; init; }
}
