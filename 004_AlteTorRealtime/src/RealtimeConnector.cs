using System.Buffers;
using System.Globalization;
using AlteTor.Contracts;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Logging;

namespace AlteTor.Realtime;

/// <summary>
/// Everything needed to open one realtime session.
/// </summary>
/// <remarks>
/// <para><paramref name="ClientVersion"/> is the build this client was cut from, sent with every connect.</para>
/// <para><paramref name="Tokens"/> supplies the access token for each attempt and <paramref name="Handlers"/> is told what the
/// connection does. <paramref name="ApiOrigin"/> is the server's origin.</para>
/// </remarks>
public sealed record RealtimeConnectOptions(
    Uri ApiOrigin,
    string ClientVersion,
    IRealtimeAccessTokens Tokens,
    IRealtimeHandlers Handlers);

/// <summary>
/// Gathers the bytes of one message in an array rented from the shared pool; Written is valid only
/// until the next Append, Clear or Dispose.
/// </summary>
internal sealed class PooledMessageBuffer : IDisposable
{
    public const int RetainedCapacity = 64 * 1024;

    private byte[] _array = [];
    private int _length;

    public int Length => _length;

    public ReadOnlySpan<byte> Written => _array.AsSpan(0, _length);

    public void Append(ReadOnlySpan<byte> bytes)
    {
        var needed = _length + bytes.Length;
        if (needed > _array.Length)
        {
            // Growth at least doubles, so appends stay amortised linear: 70 000 bytes needed over
            // a 65 536 array rents at least max(70 000, 131 072) = 131 072. The pool may hand back
            // a larger array.
            var larger = ArrayPool<byte>.Shared.Rent(Math.Max(needed, _array.Length * 2));
            // Copy before Release, because once returned to the pool the old array may be handed
            // to another renter.
            Written.CopyTo(larger);
            Release();
            _array = larger;
        }

        bytes.CopyTo(_array.AsSpan(_length));
        _length = needed;
    }

    public void Clear()
    {
        _length = 0;
        // Arrays up to 64 KiB are kept for the next message; larger ones go back to the pool.
        if (_array.Length > RetainedCapacity)
        {
            // Otherwise a player who was once handed a screenful would keep the buffer that screenful grew, for ever.
            Release();
        }
    }

    public void Dispose()
    {
        _length = 0;
        Release();
    }

    private void Release()
    {
        // The empty starting array was never rented, so it is never returned.
        if (_array.Length > 0)
        {
            ArrayPool<byte>.Shared.Return(_array);
        }

        // Resetting to empty makes a second Release or Dispose harmless instead of returning one
        // array twice.
        _array = [];
    }
}

/// <summary>Starts sessions, on the game's main thread.</summary>
public sealed partial class RealtimeConnector : IRealtimeConnector
{
    internal const string LogCategory = "realtime";

    private readonly ISocketIoClient _client;
    private readonly IMainThread _main;
    private readonly TimeProvider _time;
    private readonly ClientLog _log;
    private readonly Func<double> _random;
    /// <summary>
    /// Shared by every connection from this connector and never cleared, so a name is logged once
    /// for the connector's lifetime, across reconnects.
    /// </summary>
    private readonly HashSet<string> _unknownEvents = new(StringComparer.Ordinal);

    /// <summary>
    /// Takes the machine that speaks the protocol, the engine's main thread, the clock, the log and the
    /// source of backoff jitter.
    /// </summary>
    public RealtimeConnector(ISocketIoClient client, IMainThread main, TimeProvider time, ClientLog log, Func<double> random)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(random);
        _client = client;
        _main = main;
        _time = time;
        _log = log;
        _random = random;
    }

    public IRealtimeConnection Connect(RealtimeConnectOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The record itself does not check its members, so they are checked here before anything
        // starts.
        ArgumentNullException.ThrowIfNull(options.ApiOrigin);
        ArgumentException.ThrowIfNullOrEmpty(options.ClientVersion);
        ArgumentNullException.ThrowIfNull(options.Tokens);
        ArgumentNullException.ThrowIfNull(options.Handlers);

        var connection = new Connection(this, options);
        // Start reports Connecting through the handlers before Connect returns.
        connection.Start();
        return connection;
    }

    /// <summary>
    /// What each refusal code is answered with. One name for one choice, kept in one place, so that the
    /// question a future condition will ask — which code calls for what — has exactly one answer.
    /// </summary>
    private static RefusalPolicy PolicyFor(string code) => code switch
    {
        "CLIENT_OUTDATED" => RefusalPolicy.Stop,
        "AUTH_INVALID_ACCESS_TOKEN" or "UNAUTHORIZED" => RefusalPolicy.Reauthenticate,
        _ => RefusalPolicy.Retry
    };

    /// <summary>
    /// Invariant culture keeps the decimal point a '.': 12.34 s is written "12.3".
    /// </summary>
    private static string Seconds(TimeSpan delay) =>
        delay.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);

    private sealed partial class Connection(RealtimeConnector owner, RealtimeConnectOptions options) : IRealtimeConnection
    {
        private readonly RealtimeConnector _owner = owner;
        private readonly RealtimeConnectOptions _options = options;
        private readonly MainThreadTimer _retry = new(owner._time, owner._main);
        private readonly IRealtimeHandlers _handlers = options.Handlers;

        private CancellationTokenSource? _attempt;
        private int _attemptId;
        private RealtimeStatus _status = RealtimeStatus.Disconnected;
        private int _retries;
        private bool _forceRefresh;
        private bool _connectedBefore;
        private bool _closed;

        public void Start()
        {
            SetStatus(RealtimeStatus.Connecting);
            StartAttempt();
        }

        public void Close()
        {
            // After Close or a Stop, every public entry point does nothing.
            if (_closed)
            {
                return;
            }

            ShutDown();
        }

        /// <summary>
        /// Reconnecting at once does what every scheduled retry does: it cancels the wait and attempts.
        /// </summary>
        public void ReconnectNow()
        {
            if (_closed)
            {
                return;
            }

            _owner._log.Info(LogCategory, "Reconnecting at once: the clock jumped.");
            // Unlike RetryNow this runs even while connected, dropping the live session for a new
            // one.
            AttemptNow();
        }

        public DateTimeOffset? NextAttemptAt { get; private set; }

        public void RetryNow()
        {
            if (_closed || NextAttemptAt is null)
            {
                // Nothing is scheduled, so there is nothing to retry.
                return;
            }

            _owner._log.Info(LogCategory, "Retrying at once: the player asked.");
            AttemptNow();
        }

        /// <summary>The attempt now, whatever the clock says about the last one.</summary>
        private void AttemptNow()
        {
            // The pending timer is cancelled first so it cannot start a second attempt after this
            // one.
            _retry.Cancel();
            NextAttemptAt = null;
            SetStatus(RealtimeStatus.Connecting);
            StartAttempt();
        }

        private void StartAttempt()
        {
            // The earlier attempt's token is cancelled, and the new id makes any of its late
            // callbacks stale.
            _attempt?.Cancel();
            _attempt = new CancellationTokenSource();
            var id = ++_attemptId;
            _ = AttemptAsync(id, _attempt.Token);
        }

        /// <summary>
        /// Whether an attempt is still the one the connection is running, checked after every await — an attempt is
        /// asynchronous, and asynchronous means it outlived whatever was true when it began.
        /// </summary>
        private bool IsStale(int attemptId) => _closed || attemptId != _attemptId;

        private async Task AttemptAsync(int id, CancellationToken cancellationToken)
        {
            string? token;
            try
            {
                // _forceRefresh is cleared only once a token arrives, so after a failed fetch the
                // next attempt still asks for a fresh token.
                token = await MainThreadHop.OnMainAsync(_owner._main, _options.Tokens.GetAccessTokenAsync(_forceRefresh, cancellationToken));
            }
            catch (Exception error)
            {
                // A cancelled stale attempt lands here too and must not schedule a retry.
                if (IsStale(id))
                {
                    return;
                }

                RetryLater(LogLevel.Warning, "No access token for the realtime connection right now (" + error.GetType().Name + ")");
                return;
            }

            if (IsStale(id))
            {
                return;
            }

            // A null token means there is no session, which stops; a thrown error is only retried.
            if (token is null)
            {
                _owner._log.Info(LogCategory, "No session: the realtime connection stops.");
                Stop();
                return;
            }

            _forceRefresh = false;
            _ = RunAsync(id, token, cancellationToken);
        }

        private async Task RunAsync(int id, string token, CancellationToken cancellationToken)
        {
            try
            {
                await MainThreadHop.OnMainAsync(
                    _owner._main,
                    _owner._client.RunAsync(_options.ApiOrigin, token, _options.ClientVersion,
                        outcome => OnOutcome(id, outcome), cancellationToken));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The attempt was abandoned on purpose.
            }
            catch (Exception error)
            {
                _owner._log.Error(LogCategory, "A realtime attempt failed.", error);
                if (!IsStale(id))
                {
                    RetryLater(LogLevel.Error, "The realtime attempt failed");
                }
            }
        }

        private void OnOutcome(int id, RealtimeOutcome outcome)
        {
            if (IsStale(id))
            {
                return;
            }

            switch (outcome)
            {
                case RealtimeOutcome.Accepted:
                    // A successful connect restarts the backoff from its first step.
                    _retries = 0;
                    SetStatus(RealtimeStatus.Connected);
                    // Every accept after the first on this connection is reported as a recovery.
                    var recovered = _connectedBefore;
                    _connectedBefore = true;
                    _handlers.OnConnected(recovered);
                    break;
                case RealtimeOutcome.Event delivered:
                    Deliver(delivered.Typed);
                    break;
                case RealtimeOutcome.Refused refusal:
                    OnRefused(refusal);
                    break;
                case RealtimeOutcome.ServerDisconnect:
                    RetryLater(LogLevel.Warning, "The server ended the realtime session");
                    break;
                case RealtimeOutcome.TransportLost lost:
                    RetryLater(LogLevel.Warning, "The realtime connection was lost: " + lost.Reason);
                    break;
                case RealtimeOutcome.ProtocolError broken:
                    RetryLater(LogLevel.Error, "The realtime server broke the protocol: " + broken.Reason);
                    break;
            }
        }

        /// <summary>
        /// One event off the wire, dealt with here rather than by the handler.
        /// </summary>
        /// <remarks>
        /// A name this build does not know is logged — once per name, so a chat storm cannot turn into a
        /// log storm — and dropped.
        /// A <c>@data</c> that schema validation refused is logged under its own warning and dropped, so the
        /// handler is never handed an event whose payload is a lie.
        /// Every other event goes to the handler.
        /// </remarks>
        private void Deliver(ServerEvent serverEvent)
        {
            switch (serverEvent)
            {
                case ServerEvent.Unknown unknown:
                    {
                        if (_owner._unknownEvents.Add(unknown.Name))
                        {
                            _owner._log.Info(LogCategory,
                                $"Ignoring the realtime event '{unknown.Name}', which this build does not know.");
                        }

                        break;
                    }
                case ServerEvent.Unreadable breaking:
                    _owner._log.Warning(LogCategory,
                        $"Ignoring a '{breaking.Name}' event that breaks its schema: {breaking.Reason}");
                    break;
                default:
                    _handlers.OnEvent(serverEvent);
                    break;
            }
        }

        /// <summary>
        /// The client's rule for each refusal code, applied here and nowhere else.
        /// </summary>
        /// <remarks>
        /// <c>CLIENT_OUTDATED</c> stops the connection — retrying a build too old for this server cannot succeed.
        /// A refused token makes the next attempt ask <see cref="IRealtimeAccessTokens.GetAccessTokenAsync"/> for a fresh one, so the
        /// connection does not reconnect with the same refused token.
        /// Anything else is retried under the backoff.
        /// </remarks>
        private void OnRefused(RealtimeOutcome.Refused refusal)
        {
            // The handler runs before the policy, and may close the connection.
            _handlers.OnRefused(refusal);
            if (_closed)
            {
                // The handler may have closed the connection, and a closed connection must not retry.
                return;
            }

            switch (PolicyFor(refusal.Code))
            {
                case RefusalPolicy.Stop:
                    _owner._log.Warning(LogCategory, $"The server refused this build ({refusal.Code}, required {refusal.RequiredVersion ?? "?"}): the realtime connection stops.");
                    Stop();
                    break;
                case RefusalPolicy.Reauthenticate:
                    // Set before RetryLater so the next attempt asks for a fresh token.
                    _forceRefresh = true;
                    RetryLater(LogLevel.Warning, $"The server refused the access token ({refusal.Code})");
                    break;
                default:
                    RetryLater(LogLevel.Error, $"The server refused the realtime connection ({refusal.Code})");
                    break;
            }
        }

        private void Stop()
        {
            ShutDown();
            // Only a Stop tells the handlers it stopped; Close only changes the status.
            _handlers.OnStopped();
        }

        private void ShutDown()
        {
            // Marked closed first, so a handler that calls Close from OnStatus returns at once.
            _closed = true;
            _retry.Cancel();
            NextAttemptAt = null;
            _attempt?.Cancel();
            SetStatus(RealtimeStatus.Disconnected);
        }

        private void SetStatus(RealtimeStatus status)
        {
            // Repeated states are reported once; AttemptNow while already Connecting raises no
            // event.
            if (status == _status)
            {
                return;
            }

            _status = status;
            _handlers.OnStatus(status);
        }
    }

    private enum RefusalPolicy
    {
        /// <summary>The client stops — it cannot recover by asking again.</summary>
        Stop,

        /// <summary>The client obtains a fresh access token and reconnects.</summary>
        Reauthenticate,

        /// <summary>The client keeps retrying under the backoff.</summary>
        Retry
    }
}
