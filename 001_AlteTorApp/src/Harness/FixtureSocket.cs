using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using AlteTor.Realtime;

namespace AlteTor.App.Harness;

/// <summary>
/// A fixture's realtime server, in memory: the Engine.IO handshake, the acknowledgement of the
/// <c>/realtime</c> connect, and a ping every interval, so the channel comes up and stays up with
/// nothing on the wire.
/// </summary>
public sealed class FixtureSocket(TimeProvider time) : IWebSocketTransport
{
    /// <summary>The heartbeat the handshake declares.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(25);

    /// <summary>How long past a ping the client may wait for the next.</summary>
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The session id the server gives every connection.</summary>
    public const string Sid = "fixture";

    /// <summary>The Socket.IO namespace the realtime channel joins.</summary>
    private const string Namespace = "/realtime";

    public Task<IWebSocketConnection> OpenAsync(Uri uri, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IWebSocketConnection>(new Connection(time));
    }

    private sealed class Connection : IWebSocketConnection
    {
        private readonly Channel<byte[]> _frames = Channel.CreateUnbounded<byte[]>();
        private readonly CancellationTokenSource _closed = new();
        private readonly TimeProvider _time;
        private byte[]? _frame;
        private int _sent;

        public Connection(TimeProvider time)
        {
            _time = time;
            Write(string.Create(CultureInfo.InvariantCulture,
                $"0{{\"sid\":\"{Sid}\",\"pingInterval\":{PingInterval.TotalMilliseconds:0},\"pingTimeout\":{PingTimeout.TotalMilliseconds:0},\"maxPayload\":1000000}}"));
            _ = PingAsync();
        }

        public WebSocketCloseStatus? CloseStatus { get; private set; }

        public string? CloseStatusDescription => null;

        public async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            if (_frame is null)
            {
                if (!await _frames.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false) || !_frames.Reader.TryRead(out _frame))
                {
                    CloseStatus ??= WebSocketCloseStatus.NormalClosure;
                    return new(0, WebSocketMessageType.Close, true);
                }
                _sent = 0;
            }

            // A frame longer than the buffer goes out in parts; the last part ends the message.
            var count = Math.Min(buffer.Length, _frame.Length - _sent);
            _frame.AsMemory(_sent, count).CopyTo(buffer);
            _sent += count;
            var end = _sent == _frame.Length;
            if (end) _frame = null;
            return new(count, WebSocketMessageType.Text, end);
        }

        public ValueTask SendTextAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
        {
            // Only the connect is answered; pongs and anything else need no reply.
            if (Encoding.UTF8.GetString(message.Span).StartsWith("40" + Namespace, StringComparison.Ordinal))
            {
                Write($"40{Namespace},{{\"sid\":\"{Sid}\"}}");
            }
            return ValueTask.CompletedTask;
        }

        public Task CloseAsync(WebSocketCloseStatus status, CancellationToken cancellationToken)
        {
            CloseStatus = status;
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _closed.Cancel();
            _frames.Writer.TryComplete();
        }

        private void Write(string frame) => _frames.Writer.TryWrite(Encoding.UTF8.GetBytes(frame));

        private async Task PingAsync()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(PingInterval, _time, _closed.Token).ConfigureAwait(false);
                    Write("2");
                }
            }
            catch (OperationCanceledException)
            {
                // Closed: no more pings.
            }
        }
    }
}
