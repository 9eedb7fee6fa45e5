using System.Text.Json;

namespace AlteTor.Realtime;

/// <summary>
/// One Socket.IO packet decoded from a <c>/realtime</c> frame. A closed union: the private
/// constructor keeps the set of packets this client understands exactly the variant set declared
/// here.
/// </summary>
public abstract record SocketIoPacket
{
    /// <summary>
    /// Only the nested records below can call this, since nested types see private members; a type
    /// declared anywhere else cannot derive. A new packet kind therefore means a new nested record
    /// here, and every switch over packets must then handle it. Odd frames become Malformed rather
    /// than an outside subtype.
    /// </summary>
    private SocketIoPacket()
    {
    }

    /// <summary>
    /// Engine.IO <c>OPEN</c> handshake (the first frame only). Declares the session id and the
    /// heartbeat timings the connection paces to.
    /// </summary>
    public sealed record Open(string Sid, TimeSpan PingInterval, TimeSpan PingTimeout, int MaxPayload) : SocketIoPacket;

    /// <summary>Engine.IO <c>PING</c> heartbeat; the client answers each with a pong.</summary>
    public sealed record Ping : SocketIoPacket;

    /// <summary>Engine.IO <c>CLOSE</c>; the server tears the transport down.</summary>
    public sealed record Close : SocketIoPacket;

    /// <summary>
    /// Socket.IO CONNECT acknowledged for the <c>/realtime</c> namespace; names this client's own
    /// session id.
    /// </summary>
    public sealed record Connected(string Sid) : SocketIoPacket;

    /// <summary>
    /// Socket.IO CONNECT refused for the <c>/realtime</c> namespace — a refusal carrying its code,
    /// the required and latest versions, and the message to show.
    /// </summary>
    public sealed record ConnectRefused(string Code, string RequiredVersion, string LatestVersion, string Message) : SocketIoPacket;

    /// <summary>Socket.IO server-to-client event on this namespace.</summary>
    public sealed record Event(string Name, JsonElement Payload) : SocketIoPacket;

    /// <summary>Socket.IO DISCONNECT.</summary>
    public sealed record Disconnect : SocketIoPacket;

    /// <summary>
    /// A frame that does not decode as a packet this client understands. Totally decoded to a value
    /// rather than thrown, so the receive seam that normalizes each frame stays wire-total.
    /// </summary>
    public sealed record Malformed(string Reason) : SocketIoPacket;
}
