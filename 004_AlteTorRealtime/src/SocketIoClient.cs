using System.Net.WebSockets;
using AlteTor.Core;

namespace AlteTor.Realtime;

/// <summary>Tunes <see cref="SocketIoClient"/>.</summary>
public sealed record SocketIoClientOptions
{
    /// <summary>How much of an inbound message is read before being appended — never the size of the message.</summary>
    public int ReceiveBufferSize { get; init; } = 4096;

    /// <summary>
    /// How long the connection and the Engine.IO open packet may take before the socket is abandoned. Once the open
    /// packet arrives, the heartbeat deadline takes its place.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(20);
}

/// <summary>
/// The realtime connection: one WebSocket from <see cref="IWebSocketTransport"/> carrying Engine.IO v4 under Socket.IO v5.
///
/// <para>The caller owns the attempts and the back-off between them; one <see cref="RunAsync"/> call is one attempt —
/// the handshake, the heartbeat, reading and acting on packets — with at most one receive buffer.</para>
///
/// <para>The loop is the socket's only reader. The heartbeat deadline is a CancellationTokenSource re-armed on every
/// ping rather than a timer task. Every outcome is posted to the main thread, in order.</para>
/// </summary>
public sealed class SocketIoClient : ISocketIoClient
{
    /// <summary>
    /// Bytes allowed per message until the open packet sets the server's own limit.
    /// </summary>
    private const int DefaultMaxPayload = 1000000;

    /// <summary>How long a close that the server does not answer is allowed to wait before the socket is abandoned.</summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    private readonly IWebSocketTransport _transport;
    private readonly IMainThread _mainThread;
    private readonly TimeProvider _time;
    private readonly SocketIoClientOptions _options;

    public SocketIoClient(IWebSocketTransport transport, IMainThread mainThread, TimeProvider time, SocketIoClientOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(mainThread);
        ArgumentNullException.ThrowIfNull(time);
        _transport = transport;
        _mainThread = mainThread;
        _time = time;
        _options = options ?? new SocketIoClientOptions();
        // Checked after defaulting, so the error names the options argument even when the defaults
        // were used.
        ArgumentOutOfRangeException.ThrowIfLessThan(_options.ReceiveBufferSize, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_options.HandshakeTimeout, TimeSpan.Zero, nameof(options));
    }

    // One attempt, which ends only when it is over: the socket is closed again before this returns and nothing is
    // kept afterwards.
    public async Task RunAsync(Uri apiOrigin, string accessToken, string clientVersion, Action<RealtimeOutcome> onOutcome, CancellationToken cancellationToken)
    {
        var endpoint = EndpointUri.Handshake(apiOrigin);
        // Posting an outcome marshals it to the main thread and returns at once.
        void Report(RealtimeOutcome outcome) => _mainThread.Post(() => onOutcome(outcome));

        // Created before connecting, so the connect counts against the handshake timeout. Run
        // later re-arms this same source as the heartbeat deadline.
        using var deadline = new CancellationTokenSource(_options.HandshakeTimeout, _time);
        using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        IWebSocketConnection connected;
        // When the caller cancels, the filter lets the exception through instead of reporting it.
        // A connect stopped by the handshake deadline is reported as TransportLost.
        try { connected = await _transport.OpenAsync(endpoint, Headers(clientVersion), link.Token).ConfigureAwait(false); }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested) { Report(new RealtimeOutcome.TransportLost(Describe(error))); return; }
        // Declared before run, so run is disposed first and its buffers go back to the pool while
        // the socket still exists.
        using var socket = connected;
        using var run = new Run(socket, _options.ReceiveBufferSize, deadline, Report);
        Ending end;
        // link holds only the caller's token and the deadline. A cancellation the caller did not
        // ask for is therefore the deadline, and it ends as a protocol error.
        try { end = await run.ReceiveUntilEndAsync(accessToken, clientVersion, link.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { if (cancellationToken.IsCancellationRequested) throw; end = Ending.Protocol(run.DeadlineReason); }
        catch (Exception error) { end = new Ending(new RealtimeOutcome.TransportLost(Describe(error)), null); }
        // The close carries a status only, never a description.
        if (end.CloseWith is { } status) await CloseQuietlyAsync(socket, status, cancellationToken).ConfigureAwait(false);
        // Posted only after any close has finished or timed out. A cancelled caller gets no
        // outcome at all.
        Report(end.Outcome);
    }

    /// <summary>
    /// Closes the socket, waiting at most <see cref="CloseTimeout"/> for the server's reply, so a dead socket does not
    /// hold back the outcome.
    /// </summary>
    private async Task CloseQuietlyAsync(IWebSocketConnection socket, WebSocketCloseStatus status, CancellationToken cancellationToken)
    {
        // Uses the caller's token rather than link, which may already be cancelled by the deadline
        // and would stop the close before it starts.
        using var timeout = new CancellationTokenSource(CloseTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try { await socket.CloseAsync(status, linked.Token).ConfigureAwait(false); }
        catch (Exception) { /* a close that fails or times out is not reported */ }
    }

    private static Dictionary<string, string> Headers(string clientVersion) => new(StringComparer.Ordinal)
    {
        ["X-Client-Version"] = clientVersion,
    };

    private static string Describe(Exception error) => error.GetType().Name + ": " + error.Message;

    private enum Stage { Opening, Connecting, Connected }

    /// <summary>What ended the attempt, and the status to close the socket with before reporting it.</summary>
    private sealed record Ending(RealtimeOutcome Outcome, WebSocketCloseStatus? CloseWith)
    {
        public static Ending Protocol(string reason) => new(new RealtimeOutcome.ProtocolError(reason), WebSocketCloseStatus.ProtocolError);
    }

    /// <summary>One attempt's state: the handshake stage machine, the buffer, and the heartbeat deadline.</summary>
    private sealed class Run(IWebSocketConnection socket, int receiveBufferSize, CancellationTokenSource deadline, Action<RealtimeOutcome> deliver) : IDisposable
    {
        /// <summary>
        /// Rent may return a longer array; every read is sliced to receiveBufferSize so the
        /// configured size holds.
        /// </summary>
        private readonly byte[] _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(receiveBufferSize);
        private readonly PooledMessageBuffer _message = new();
        private Stage _stage = Stage.Opening;
        private int _maxPayload = DefaultMaxPayload;
        private TimeSpan _heartbeat;

        /// <summary>
        /// While Opening, the deadline is still the handshake timeout. Afterwards it is the
        /// heartbeat, for example 25 s + 20 s = 45 s.
        /// </summary>
        public string DeadlineReason => _stage is Stage.Opening
            ? "no Engine.IO open packet within the handshake timeout"
            : "no ping within pingInterval + pingTimeout (" + _heartbeat.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s)";

        public async Task<Ending> ReceiveUntilEndAsync(string accessToken, string clientVersion, CancellationToken cancellationToken)
        {
            while (true)
            {
                var (packet, end) = await ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // ReceiveAsync returns either a packet or an end, so packet is non-null whenever
                // end is null.
                end ??= await HandleAsync(packet!, accessToken, clientVersion, cancellationToken).ConfigureAwait(false);
                if (end is not null) return end;
            }
        }

        // Reads one whole text message and decodes it. A text message may arrive in any number of frames, possibly
        // split mid code point, so only a complete message is decoded. A close, a binary message or a message over
        // maxPayload ends the attempt instead.
        private async Task<(SocketIoPacket? Packet, Ending? End)> ReceiveAsync(CancellationToken cancellationToken)
        {
            var window = _buffer.AsMemory(0, receiveBufferSize);
            // Drops what the previous message left in the pooled buffer.
            _message.Clear();
            while (true)
            {
                var received = await socket.ReceiveAsync(window, cancellationToken).ConfigureAwait(false);
                switch (received.MessageType)
                {
                    case WebSocketMessageType.Close:
                        return (null, ClosedByServer());
                    case WebSocketMessageType.Binary:
                        return (null, new Ending(new RealtimeOutcome.ProtocolError("a binary WebSocket message"), WebSocketCloseStatus.InvalidMessageType));
                    default:
                        // Checked before appending, so the buffer never grows past the limit. For
                        // example, 998,000 bytes held plus a 4,096-byte frame exceeds 1,000,000
                        // and ends the attempt. Before the open packet, DefaultMaxPayload applies.
                        if (_message.Length + received.Count > _maxPayload)
                        {
                            var limit = _maxPayload.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            return (null, new Ending(new RealtimeOutcome.ProtocolError("a message over maxPayload (" + limit + " bytes)"), WebSocketCloseStatus.MessageTooBig));
                        }
                        // A message that arrives in one frame is decoded from the receive buffer itself; the pooled
                        // one serves only a split message.
                        if (received.EndOfMessage && _message.Length == 0)
                            return (SocketIoCodec.Decode(_buffer.AsSpan(0, received.Count)), null);
                        _message.Append(_buffer.AsSpan(0, received.Count));
                        if (received.EndOfMessage) return (SocketIoCodec.Decode(_message.Written), null);
                        break;
                }
            }
        }

        private async Task<Ending?> HandleAsync(SocketIoPacket packet, string accessToken, string clientVersion, CancellationToken cancellationToken)
        {
            switch ((packet, _stage))
            {
                // What the codec could not read ends the attempt with the codec's reason.
                case (SocketIoPacket.Malformed malformed, _):
                    return Ending.Protocol(malformed.Reason);

                // Below the protocol, but not a Socket.IO mistake either — and carried as itself.
                case (SocketIoPacket.Close, _):
                    return new Ending(new RealtimeOutcome.TransportLost("the server closed the Engine.IO transport"), null);

                // The Engine.IO open packet, exactly once: it sets maxPayload and the heartbeat, and the connect
                // message is sent in reply.
                case (SocketIoPacket.Open open, Stage.Opening):
                    // A second open packet no longer matches this case and falls to the protocol
                    // error.
                    _stage = Stage.Connecting;
                    _maxPayload = open.MaxPayload;
                    _heartbeat = open.PingInterval + open.PingTimeout;
                    // Replaces the handshake timer. With pingInterval 25 s and pingTimeout 20 s,
                    // the next ping must arrive within 45 s.
                    deadline.CancelAfter(_heartbeat);
                    // Delivered before the connect is sent, so Opened is always posted ahead of
                    // Accepted or Refused.
                    deliver(new RealtimeOutcome.Opened(open.PingInterval, open.PingTimeout, open.MaxPayload));
                    await socket.SendTextAsync(SocketIoCodec.EncodeConnect(accessToken, clientVersion), cancellationToken).ConfigureAwait(false);
                    return null;

                // The heartbeat. The deadline is re-armed by the server's ping, never by sending the answer, so a
                // socket the server stops calling for is noticed.
                case (SocketIoPacket.Ping, not Stage.Opening):
                    // Each ping pushes the deadline a full heartbeat ahead of now.
                    deadline.CancelAfter(_heartbeat);
                    await socket.SendTextAsync(SocketIoCodec.Pong, cancellationToken).ConfigureAwait(false);
                    return null;

                // The server's confirmation of the connect message, with its session id; Connected is reported from
                // here and from nowhere else. Never answered.
                case (SocketIoPacket.Connected connected, Stage.Connecting):
                    _stage = Stage.Connected;
                    deliver(new RealtimeOutcome.Accepted(connected.Sid));
                    return null;

                // A refused connect carries its machine-readable code and the versions, so an outdated build is
                // reported as such.
                case (SocketIoPacket.ConnectRefused refused, Stage.Connecting):
                    return new Ending(new RealtimeOutcome.Refused(refused.Code, refused.RequiredVersion, refused.LatestVersion, refused.Message), WebSocketCloseStatus.NormalClosure);

                // An event before Connected matches nothing here and ends the attempt in the
                // default case.
                case (SocketIoPacket.Event message, Stage.Connected):
                    deliver(new RealtimeOutcome.Event(message.Name, message.Payload, ServerEvents.Read(message.Name, message.Payload)));
                    return null;

                // The server's own disconnect once connected.
                case (SocketIoPacket.Disconnect, Stage.Connected):
                    return new Ending(new RealtimeOutcome.ServerDisconnect(), WebSocketCloseStatus.NormalClosure);

                // Any other packet, or one out of turn, is a protocol error.
                default:
                    // For example "a Ping packet while opening" for a ping that arrives before the
                    // open packet.
                    return Ending.Protocol("a " + packet.GetType().Name + " packet while " + _stage.ToString().ToLowerInvariant());
            }
        }

        // The server closed the WebSocket itself: its status, by number, and description go into the outcome, and
        // the socket is not closed back.
        private Ending ClosedByServer() => new(new RealtimeOutcome.TransportLost($"the server closed the WebSocket ({(socket.CloseStatus is { } status ? ((int)status).ToString(System.Globalization.CultureInfo.InvariantCulture) : "no status")}: {socket.CloseStatusDescription})"), null);

        public void Dispose()
        {
            _message.Dispose();
            // Returned to the shared pool, so nothing may read _buffer after Dispose.
            System.Buffers.ArrayPool<byte>.Shared.Return(_buffer);
        }
    }
}
