using System.Net.WebSockets;

namespace AlteTor.Realtime;

/// <summary>
/// The WebSocket that runs on <c>System.Net.WebSockets</c>. It speaks the framing that <c>engine.io</c>
/// puts on that socket — one complete message per send and one complete message per read — and nothing
/// else: the heartbeat, the handshake answer and the graceful close are the protocol's own business, not
/// this transport's, and are built by the layer above.
/// </summary>
public sealed class ClientWebSocketTransport : IWebSocketTransport
{
    public async Task<IWebSocketConnection> OpenAsync(
        Uri uri, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(headers);

        // The socket is disposed here if a header is rejected or the connect fails or is
        // cancelled, and the error is rethrown; only on success does the returned connection take
        // ownership of it.
        var socket = new ClientWebSocket();
        try
        {
            // The connection parameters ride along as request headers.
            foreach (var (name, value) in headers)
            {
                // Headers must be set before ConnectAsync, because the handshake request carrying
                // them is sent there.
                socket.Options.SetRequestHeader(name, value);
            }

            await socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            return new Connection(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>One open socket. The wrapper exists so that receiving writes into memory the caller already owns.</summary>
    private sealed class Connection(ClientWebSocket socket) : IWebSocketConnection
    {
        public WebSocketCloseStatus? CloseStatus => socket.CloseStatus;

        public string? CloseStatusDescription => socket.CloseStatusDescription;

        /// <summary>
        /// One read fills at most buffer.Length bytes; a longer message arrives over several reads,
        /// and EndOfMessage is false on all but the last.
        /// </summary>
        public ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
            socket.ReceiveAsync(buffer, cancellationToken);

        public ValueTask SendTextAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken) =>
            socket.SendAsync(message, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);

        /// <summary>
        /// This sends our close frame without waiting for the server's; the socket still needs
        /// Dispose.
        /// </summary>
        public Task CloseAsync(WebSocketCloseStatus status, CancellationToken cancellationToken) =>
            socket.CloseOutputAsync(status, statusDescription: null, cancellationToken);

        public void Dispose() => socket.Dispose();
    }
}
