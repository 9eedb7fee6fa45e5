using AlteTor.Api;
using AlteTor.Core;
using AlteTor.Contracts.Api;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;

namespace AlteTor.App.Realtime;

/// <summary>
/// What one realtime channel needs: the connection to drive, where to reach it, the tokens to sign
/// in with, the gate that turns a refusal into a download dialog, and the two clocks the stream
/// keeps honest. Built once per server -- the reconnect backoff and the state it drives belong to
/// the program, not to the screen currently watching them.
/// </summary>
public sealed record RealtimeChannelOptions(
	IRealtimeConnector Connector,
	Uri ApiOrigin,
	IAccessTokenSource Tokens,
	ClientVersionGate VersionGate,
	ServerClock ServerClock,
	UniverseClock UniverseClock,
	Reactor Reactor
)
{
	public IRealtimeConnector Connector { get; init; } = Connector;
	public Uri ApiOrigin { get; init; } = ApiOrigin;
	public IAccessTokenSource Tokens { get; init; } = Tokens;
	public ClientVersionGate VersionGate { get; init; } = VersionGate;
	public ServerClock ServerClock { get; init; } = ServerClock;
	public UniverseClock UniverseClock { get; init; } = UniverseClock;
	public Reactor Reactor { get; init; } = Reactor;
};

/// <summary>
/// The program's own line to the server: decides when the connection exists at all, wires its
/// status, events, and refusals into whatever the screen above it keeps in sync, and answers
/// "take an access token" by signing in when there is none yet. One per server.
/// </summary>
public sealed class RealtimeChannel : IDisposable
{
	private readonly RealtimeChannelOptions _options;
	private readonly State<RealtimeStatus> _status;
	private readonly AccessTokens _tokens;
	private ConnectionHandlers? _current;

	public RealtimeChannel(RealtimeChannelOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(options.Connector, "options.Connector");
		ArgumentNullException.ThrowIfNull(options.ApiOrigin, "options.ApiOrigin");
		ArgumentNullException.ThrowIfNull(options.Tokens, "options.Tokens");
		ArgumentNullException.ThrowIfNull(options.VersionGate, "options.VersionGate");
		ArgumentNullException.ThrowIfNull(options.ServerClock, "options.ServerClock");
		ArgumentNullException.ThrowIfNull(options.UniverseClock, "options.UniverseClock");
		ArgumentNullException.ThrowIfNull(options.Reactor, "options.Reactor");
		_options = options;
		_status = options.Reactor.State(RealtimeStatus.Disconnected);
		_tokens = new AccessTokens(options.Tokens);
	}

	public IReadOnlyState<RealtimeStatus> Status => _status;

	public event Action<ClientUpdateScheduledPayload>? UpdateScheduled;

	public event Action<ClientUpdateEnforcedPayload>? UpdateEnforced;

	public event Action<ClientUpdateCancelledPayload>? UpdateCancelled;

	public event Action<AnnouncementPayload>? Announcement;

	public event Action<FeedbackUpdatedPayload>? FeedbackUpdated;

	public event Action<PremiumChangedPayload>? PremiumChanged;

	public event Action<GameDataVersionPayload>? GameDataVersion;

	/// <summary>
	/// The connection was lost and reestablished -- whatever the server sent while it was away is
	/// gone.
	/// </summary>
	public event Action? Reconnected;

	/// <summary>
	/// Starts the connection if it is not already running. Idempotent: a call while a connection is
	/// already running does nothing, so two screens calling this at once cannot end up driving two
	/// connections and letting the older one overwrite the newer one's status. Throwing from the
	/// connector leaves the channel stopped rather than half-started.
	/// </summary>
	public void Start()
	{
		if (_current is not null)
		{
			return;
		}
		var handlers = new ConnectionHandlers(this);
		// Set before Connect so a Start re-entered from inside the connector, or from a status
		// callback it raises, returns early instead of opening a second connection.
		_current = handlers;
		try
		{
			// Connection is assigned only once Connect returns, so until then OnClockJumped,
			// RetryNow and NextAttemptAt find nothing and do nothing.
			handlers.Connection = _options.Connector.Connect(new RealtimeConnectOptions(
				ApiOrigin: _options.ApiOrigin,
				ClientVersion: _options.VersionGate.ClientVersion,
				Tokens: _tokens,
				Handlers: handlers));
		}
		catch
		{
			// Retired before clearing so callbacks the failed connector already raised or queued
			// are dropped.
			handlers.Retired = true;
			_current = null;
			throw;
		}
	}

	/// <summary>
	/// Stops the current connection, if there is one, and retires its handlers so callbacks still in
	/// flight cannot reach this channel afterwards. Whoever uses this must start it again.
	/// </summary>
	public void Stop()
	{
		var current = _current;
		if (current is not null)
		{
			// Cleared and retired before Close, so the status the connection reports while
			// closing is ignored and the channel sets Disconnected itself below.
			_current = null;
			current.Retired = true;
			current.Connection?.Close();
		}
		// Set even when nothing was running, so after Stop the status is always Disconnected.
		_status.Value = RealtimeStatus.Disconnected;
	}

	/// <summary>
	/// The program's clock jumped. The socket never noticed -- it was not closed at any moment --
	/// but everything it now reports about time is wrong in proportion to the jump, so it is
	/// reconnected.
	/// </summary>
	public void OnClockJumped(ClockJump jump) => _current?.Connection?.ReconnectNow();

	/// <summary>
	/// When the next reconnect attempt will start, while waiting for one.
	/// </summary>
	public DateTimeOffset? NextAttemptAt => _current?.Connection?.NextAttemptAt;

	/// <summary>
	/// Ends a reconnect backoff now rather than waiting for it to elapse.
	/// </summary>
	public void RetryNow() => _current?.Connection?.RetryNow();

	public void Dispose() => Stop();

	private void OnEvent(ServerEvent serverEvent)
	{
		switch (serverEvent)
		{
			case ServerEvent.ClientUpdateScheduled scheduled:
				LearnServerTime(scheduled.Payload.ServerTime);
				UpdateScheduled?.Invoke(scheduled.Payload);
				break;
			case ServerEvent.ClientUpdateEnforced enforced:
				LearnServerTime(enforced.Payload.ServerTime);
				UpdateEnforced?.Invoke(enforced.Payload);
				break;
			case ServerEvent.ClientUpdateCancelled cancelled:
				LearnServerTime(cancelled.Payload.ServerTime);
				UpdateCancelled?.Invoke(cancelled.Payload);
				break;
			case ServerEvent.Announcement announcement:
				LearnServerTime(announcement.Payload.ServerTime);
				Announcement?.Invoke(announcement.Payload);
				break;
			case ServerEvent.UniverseClock clock:
				var payload = clock.Payload;
				LearnServerTime(payload.ServerTime);
				// The pause reason goes to the clock as its wire name; a missing reason or
				// maintenance block stays null, and the message is passed on as its English and
				// Brazilian Portuguese texts.
				_options.UniverseClock.Update(
					payload.Ut,
					payload.ServerTime,
					payload.Paused,
					payload.Reason is { } reason ? TolerantEnumConverter<UniversePauseReason>.WireName(reason) : null,
					payload.Maintenance is { } maintenance
						? new MaintenanceWindow(
							maintenance.Id,
							maintenance.StartsAt,
							maintenance.ExpectedEndAt,
							maintenance.StartedAt,
							maintenance.Message.En,
							maintenance.Message.PtBR)
						: null);
				break;
			// Unlike the other events, feedback and premium events do not feed the server clock
			// here.
			case ServerEvent.FeedbackUpdated feedback:
				FeedbackUpdated?.Invoke(feedback.Payload);
				break;
			case ServerEvent.PremiumChanged premium:
				PremiumChanged?.Invoke(premium.Payload);
				break;
			case ServerEvent.GameDataVersion game:
				LearnServerTime(game.Payload.ServerTime);
				GameDataVersion?.Invoke(game.Payload);
				break;
		}
	}

	// Every event carries the server's wall clock in the same shape as a response's Date header, so
	// each one teaches the offset and every screen counting down a real-world deadline stays honest
	// between requests, not only after one.
	private void LearnServerTime(DateTimeOffset serverTime) =>
		_options.ServerClock.AddSample(serverTime, TimeSpan.Zero);

	private void OnRefused(RealtimeOutcome.Refused refusal)
	{
		// Only an outdated client reaches the gate; every other refusal is dropped here. A missing
		// required version is passed as an empty string.
		if (refusal.Code == "CLIENT_OUTDATED")
		{
			_options.VersionGate.Report(new ClientOutdated(refusal.RequiredVersion ?? "", refusal.LatestVersion));
		}
	}

	private sealed class ConnectionHandlers(RealtimeChannel owner) : IRealtimeHandlers
	{
		// the connection this channel is driving right now; close it to stop on purpose, and ask it
		// to reconnect because the clock moved without it.
		public IRealtimeConnection? Connection { get; set; }

		// Stop and Dispose retire the handlers before anything else, so nothing the connection does
		// afterwards -- including its Stopped -- reaches the channel again.
		public bool Retired { get; set; }

		public void OnStatus(RealtimeStatus status)
		{
			if (!Retired)
			{
				owner._status.Value = status;
			}
		}

		public void OnConnected(bool reconnected)
		{
			// The first connection raises nothing; only a connection made after a loss does.
			if (!Retired && reconnected)
			{
				owner.Reconnected?.Invoke();
			}
		}

		public void OnEvent(ServerEvent serverEvent)
		{
			if (!Retired)
			{
				owner.OnEvent(serverEvent);
			}
		}

		public void OnRefused(RealtimeOutcome.Refused refusal)
		{
			if (!Retired)
			{
				owner.OnRefused(refusal);
			}
		}

		public void OnStopped()
		{
			if (Retired) { return; }
			// Only the current handlers are ever unretired, so clearing _current here never drops
			// a newer connection, and the next Start builds a fresh one.
			Retired = true;
			owner._current = null;
			owner._status.Value = RealtimeStatus.Disconnected;
		}
	}

	// hands the connection whatever token the ladder above currently holds, already refreshed when
	// it was about to lapse, so a reconnect an hour after sign-in does not go back out with the
	// token the sign-in gave it and get refused. The source owns refresh, persistence, and
	// sign-out; the connection owns when to ask.
	private sealed class AccessTokens(IAccessTokenSource source) : IRealtimeAccessTokens
	{
		public Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
			source.GetValidAccessTokenAsync(forceRefresh, cancellationToken);
	}
}
