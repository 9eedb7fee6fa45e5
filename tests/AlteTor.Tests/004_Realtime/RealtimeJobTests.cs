/*
 * Runs the realtime connection against a GameServerApp on a loopback port over a real WebSocket,
 * signing in through the session first and then connecting with its tokens. Client callbacks run
 * on a ManualMainThread, so each test pumps that queue until a condition on the recorded handler
 * calls holds. The server's clock starts at wall time and the client's at noon, and each moves
 * only when a test advances it, so a token can be made to expire on the server side alone.
 * RecordedHandlers keeps the statuses, events, refusals and stop for the assertions.
 */
using AlteTor.Api;
using AlteTor.Contracts.Api;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;
using AlteTor.Session;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.Realtime;

/// <summary>
/// The realtime connection against the stand-in backend on a loopback port, built as OnlineServices
/// builds it: the HTTP pipeline and auth gateway under the session, and the connector over the
/// Socket.IO client and the WebSocket transport, fed the session's access tokens.
/// </summary>
public sealed class RealtimeJobTests : IDisposable
{
    private const string Email = "rae@example.org";
    private const string Password = "correct horse battery";
    private static readonly DateTimeOffset Noon = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Given only to the server, so advancing it expires tokens there without moving the client's
    /// clock.
    /// </summary>
    private readonly TestClock _serverTime = new(DateTimeOffset.UtcNow);
    /// <summary>
    /// The client's clock for the log, pipeline, session and connector, and the one whose advance
    /// fires the reconnect timer.
    /// </summary>
    private readonly TestClock _time = new(Noon);
    private readonly ManualMainThread _main = new();
    private readonly GameServerApp _server;
    private readonly ClientLog _log;
    private readonly ApiPipeline _api;
    private readonly ClientSession _session;
    private readonly RecordedHandlers _handlers = new();

    public RealtimeJobTests()
    {
        // Port 0 asks the system for a free port, and Url is then used as the base address
        // everywhere.
        _server = GameServerApp.Start("http://127.0.0.1:0", _serverTime);
        _log = new ClientLog(_time, []);
        var gate = new ClientVersionGate("1.0.0", _main, _log);
        // The pipeline needs a token source before the session exists, and the session needs the
        // pipeline, so this holder is pointed at the session once the session is built.
        var tokens = new SessionTokens();
        _api = new ApiPipeline(new(_server.Url, gate, tokens, _time, () => 0.0));
        _session = new ClientSession(new AlteTor.Api.Auth.HttpAuthGateway(_api, new ApiCaller(_time), _time), new MemoryTokenVault(),
            new Reactor(error => throw error), _main, _time, _log);
        tokens.Source = _session;
    }

    /// <summary>
    /// Disposes in reverse order of construction, with the server last.
    /// </summary>
    public void Dispose()
    {
        _session.Dispose();
        _api.Dispose();
        _log.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task After_sign_in_it_connects_and_hears_the_universe_clock()
    {
        await SignUpAndSignInAsync();
        var connection = Connect();
        await Pump(() => _handlers.Statuses.LastOrDefault() == RealtimeStatus.Connected);
        await Pump(() => _handlers.Events.OfType<ServerEvent.UniverseClock>().Any());
        // Exactly one clock event is expected, and it carries the server state's universe time.
        Assert.Equal(_server.State.UniverseTime, _handlers.Events.OfType<ServerEvent.UniverseClock>().Single().Payload.Ut);
        connection.Close();
    }

    [Fact]
    public async Task A_client_outdated_refusal_stops_the_connection()
    {
        await SignUpAndSignInAsync();
        // With the required version above the client's 1.0.0, the server refuses the connect.
        _server.State.RequiredClientVersion = "2.0.0";
        _server.State.LatestClientVersion = "2.1.0";
        var connection = Connect();

        await Pump(() => _handlers.Stopped);
        var refusal = Assert.Single(_handlers.Refusals);
        Assert.Equal(("CLIENT_OUTDATED", "2.0.0", "2.1.0"), (refusal.Code, refusal.RequiredVersion, refusal.LatestVersion));
        // This refusal schedules no retry, and the status ends Disconnected.
        Assert.Null(connection.NextAttemptAt);
        Assert.Equal(RealtimeStatus.Disconnected, _handlers.Statuses[^1]);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_and_the_connection_reconnects()
    {
        await SignUpAndSignInAsync();
        // The server's clock is past the token's fifteen minutes; the client's has not moved.
        _serverTime.Advance(TimeSpan.FromMinutes(16));
        var connection = Connect();

        // The stale token is refused once, and the connection waits to retry rather than stopping.
        await Pump(() => _handlers.Statuses.LastOrDefault() == RealtimeStatus.Reconnecting);
        Assert.Equal("AUTH_INVALID_ACCESS_TOKEN", Assert.Single(_handlers.Refusals).Code);
        // Moves the client clock exactly to the scheduled attempt so that the connector's own
        // timer starts it.
        _time.Advance(connection.NextAttemptAt!.Value - _time.GetUtcNow());
        await Pump(() => _handlers.Statuses.LastOrDefault() == RealtimeStatus.Connected);
        // Still only one refusal, so the retry was accepted.
        Assert.Single(_handlers.Refusals);
        connection.Close();
    }

    /// <summary>An account signed up and verified from its mailed code, then signed in through the session.</summary>
    private async Task SignUpAndSignInAsync()
    {
        // Registration and verification go straight over HTTP, and only the login runs through the
        // session.
        using var http = new HttpClient { BaseAddress = _server.Url };
        var auth = new AuthClient(http);
        var terms = await auth.GetCurrentTermsAsync(default);
        // Accepts every current terms document at its current version.
        await auth.RegisterAsync(new RegisterRequestDto
        {
            Email = Email, Password = Password,
            AcceptedTerms = [.. terms.Documents.Select(document => new TermsVersionDto { Document = document.Document, Version = document.Version })],
        }, default);
        // The verification code comes from the server state's record of the last code sent to this
        // address.
        await auth.VerifyEmailAsync(new VerifyEmailRequestDto { Email = Email, Code = _server.State.LastCode(Email, "verification")! }, default);
        // The login only completes as the main queue runs, so it is started, pumped to completion,
        // then awaited so that any exception surfaces.
        var login = _session.LoginAsync(Email, Password, CancellationToken.None);
        await Pump(() => login.IsCompleted);
        await login;
        Assert.True(_session.IsSignedIn.Value);
    }

    private IRealtimeConnection Connect()
    {
        // Each call builds a new connector over the same socket and transport types, with a zero
        // random source.
        var connector = new RealtimeConnector(
            new SocketIoClient(new ClientWebSocketTransport(), _main, _time), _main, _time, _log, () => 0.0);
        return connector.Connect(new RealtimeConnectOptions(_server.Url, "1.0.0", new RealtimeTokens(_session), _handlers));
    }

    /// <summary>Runs the main thread's queue until the condition holds.</summary>
    private Task Pump(Func<bool> done) => Frames.Until(() => _main.RunPending(), done);

    /// <summary>The session as the pipeline's token source, set once it exists.</summary>
    private sealed class SessionTokens : IAccessTokenSource
    {
        /// <summary>
        /// Null until the session is assigned, and until then every request gets a null token.
        /// </summary>
        public IAccessTokenSource? Source { get; set; }

        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
            Source?.GetValidAccessTokenAsync(forceRefresh, cancellationToken) ?? Task.FromResult<string?>(null);
    }

    /// <summary>The session's tokens for each attempt.</summary>
    private sealed class RealtimeTokens(IAccessTokenSource source) : IRealtimeAccessTokens
    {
        /// <summary>
        /// The ! only silences the nullability difference, so a signed-out session still passes a
        /// null token through.
        /// </summary>
        public Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
            source.GetValidAccessTokenAsync(forceRefresh, cancellationToken)!;
    }
}

/// <summary>What a connection told its handlers.</summary>
internal sealed class RecordedHandlers : IRealtimeHandlers
{
    public List<RealtimeStatus> Statuses { get; } = [];
    public List<ServerEvent> Events { get; } = [];
    public List<RealtimeOutcome.Refused> Refusals { get; } = [];
    /// <summary>
    /// Set by OnStopped and never cleared.
    /// </summary>
    public bool Stopped { get; private set; }

    public void OnStatus(RealtimeStatus status) => Statuses.Add(status);

    /// <summary>
    /// Reconnect notices are not recorded.
    /// </summary>
    public void OnConnected(bool reconnected) { }

    public void OnEvent(ServerEvent serverEvent) => Events.Add(serverEvent);

    public void OnRefused(RealtimeOutcome.Refused refusal) => Refusals.Add(refusal);

    public void OnStopped() => Stopped = true;
}
