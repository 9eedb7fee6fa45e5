/*
 * Abstracts a WebSocket: the transport opens a connection with request headers, and that
 * connection then receives, sends text and closes with a status.
 */
using System.Net.WebSockets;

namespace AlteTor.Realtime;

public interface IWebSocketConnection : IDisposable
{
    WebSocketCloseStatus? CloseStatus { get; }
    string? CloseStatusDescription { get; }

    /// <summary>
    /// The result gives the byte count and an end-of-message flag, so one message may need several
    /// calls.
    /// </summary>
    ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    ValueTask SendTextAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken);

    Task CloseAsync(WebSocketCloseStatus status, CancellationToken cancellationToken);
}

public interface IWebSocketTransport
{
    Task<IWebSocketConnection> OpenAsync(Uri uri, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
}
