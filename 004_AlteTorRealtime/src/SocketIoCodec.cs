using System.Buffers;
using System.Text;
using System.Text.Json;

namespace AlteTor.Realtime;

/// <summary>
/// The text framing of Engine.IO v4 and, inside its message packets, Socket.IO v5 for the
/// <c>/realtime</c> namespace. One WebSocket text message is one Engine.IO packet: a type digit
/// (<c>0</c> open, <c>1</c> close, <c>2</c> ping, <c>3</c> pong, <c>4</c> message) and its data. A
/// message's data is a Socket.IO packet: a type digit (<c>0</c> connect, <c>1</c> disconnect,
/// <c>2</c> event, <c>4</c> connect error), the namespace followed by a comma, an optional
/// acknowledgement id and a JSON body — <c>42/realtime,["announcement",{…}]</c>.
/// </summary>
public static class SocketIoCodec
{
    /// <summary>The one namespace this client joins.</summary>
    private const string Namespace = "/realtime";

    /// <summary>The Engine.IO pong that answers each ping.</summary>
    public static ReadOnlyMemory<byte> Pong { get; } = "3"u8.ToArray();

    /// <summary>
    /// The Socket.IO connect for <c>/realtime</c>, carrying the access token and this build's
    /// version as its auth object: <c>40/realtime,{"token":"…","clientVersion":"…"}</c>.
    /// </summary>
    public static ReadOnlyMemory<byte> EncodeConnect(string accessToken, string clientVersion)
    {
        ArgumentNullException.ThrowIfNull(accessToken);
        ArgumentNullException.ThrowIfNull(clientVersion);
        var output = new ArrayBufferWriter<byte>();
        output.Write("40"u8);
        output.Write(Encoding.UTF8.GetBytes(Namespace + ","));
        using (var json = new Utf8JsonWriter(output))
        {
            json.WriteStartObject();
            json.WriteString("token", accessToken);
            json.WriteString("clientVersion", clientVersion);
            json.WriteEndObject();
        }

        return output.WrittenMemory;
    }

    /// <summary>
    /// One whole text message as the packet it carries. Never throws: whatever this client does
    /// not understand is <see cref="SocketIoPacket.Malformed"/> with the reason. The JSON it
    /// returns is copied out, so the frame's buffer may be reused at once.
    /// </summary>
    public static SocketIoPacket Decode(ReadOnlySpan<byte> frame)
    {
        if (frame.IsEmpty)
        {
            return new SocketIoPacket.Malformed("an empty frame");
        }

        try
        {
            var data = frame[1..];
            return frame[0] switch
            {
                (byte)'0' => Open(Json(data)),
                (byte)'1' when data.IsEmpty => new SocketIoPacket.Close(),
                (byte)'2' when data.IsEmpty => new SocketIoPacket.Ping(),
                (byte)'4' => Message(data),
                _ => new SocketIoPacket.Malformed($"an Engine.IO packet '{Shown(frame)}' this client does not read"),
            };
        }
        catch (JsonException error)
        {
            return new SocketIoPacket.Malformed("unreadable JSON: " + error.Message);
        }
    }

    private static SocketIoPacket Open(JsonElement open)
    {
        if (open.ValueKind != JsonValueKind.Object
            || !open.TryGetProperty("sid", out var sid) || sid.ValueKind != JsonValueKind.String
            || Milliseconds(open, "pingInterval") is not { } interval
            || Milliseconds(open, "pingTimeout") is not { } timeout
            || Positive(open, "maxPayload") is not { } maxPayload)
        {
            return new SocketIoPacket.Malformed("an open packet without sid, pingInterval, pingTimeout and maxPayload");
        }

        return new SocketIoPacket.Open(sid.GetString()!, interval, timeout, maxPayload);
    }

    private static SocketIoPacket Message(ReadOnlySpan<byte> message)
    {
        if (message.IsEmpty)
        {
            return new SocketIoPacket.Malformed("an empty Socket.IO packet");
        }

        // The namespace is written only when it is not the main one, and then ends at a comma.
        var rest = message[1..];
        var space = "/";
        if (!rest.IsEmpty && rest[0] == (byte)'/')
        {
            var comma = rest.IndexOf((byte)',');
            space = Encoding.UTF8.GetString(comma < 0 ? rest : rest[..comma]);
            rest = comma < 0 ? [] : rest[(comma + 1)..];
        }

        if (space != Namespace)
        {
            return new SocketIoPacket.Malformed($"a Socket.IO packet for the namespace '{space}'");
        }

        switch (message[0])
        {
            case (byte)'0':
                var connected = Json(rest);
                return connected.ValueKind == JsonValueKind.Object && connected.TryGetProperty("sid", out var sid) && sid.ValueKind == JsonValueKind.String
                    ? new SocketIoPacket.Connected(sid.GetString()!)
                    : new SocketIoPacket.Malformed("a connect packet without a sid");
            case (byte)'1':
                return new SocketIoPacket.Disconnect();
            case (byte)'2':
                // An acknowledgement id may stand before the body; this client sends no acks.
                var body = Json(rest[CountDigits(rest)..]);
                return body.ValueKind == JsonValueKind.Array && body.GetArrayLength() > 0 && body[0].ValueKind == JsonValueKind.String
                    ? new SocketIoPacket.Event(body[0].GetString()!, body.GetArrayLength() > 1 ? body[1] : default)
                    : new SocketIoPacket.Malformed("an event that is not an array starting with its name");
            case (byte)'4':
                return Refused(Json(rest));
            default:
                return new SocketIoPacket.Malformed($"a Socket.IO packet '{Shown(message)}' this client does not read");
        }
    }

    /// <summary>
    /// <c>{"message":"…","data":{"code":"CLIENT_OUTDATED","requiredVersion":"…","latestVersion":"…"}}</c>;
    /// what the refusal leaves out is read as empty.
    /// </summary>
    private static SocketIoPacket Refused(JsonElement error)
    {
        if (error.ValueKind != JsonValueKind.Object)
        {
            return new SocketIoPacket.Malformed("a connect error that is not an object");
        }

        var data = error.TryGetProperty("data", out var found) && found.ValueKind == JsonValueKind.Object ? found : default;
        return new SocketIoPacket.ConnectRefused(
            Text(data, "code"), Text(data, "requiredVersion"), Text(data, "latestVersion"), Text(error, "message"));
    }

    /// <summary>Copies the value out of the frame; an empty body or trailing bytes are a JsonException.</summary>
    private static JsonElement Json(ReadOnlySpan<byte> data)
    {
        var reader = new Utf8JsonReader(data);
        var value = JsonElement.ParseValue(ref reader);
        return reader.Read() ? throw new JsonException("data after the JSON value") : value;
    }

    private static string Text(JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    private static int? Positive(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number > 0
            ? number
            : null;

    private static TimeSpan? Milliseconds(JsonElement owner, string name) =>
        Positive(owner, name) is { } milliseconds ? TimeSpan.FromMilliseconds(milliseconds) : null;

    private static int CountDigits(ReadOnlySpan<byte> data)
    {
        var count = 0;
        while (count < data.Length && data[count] is >= (byte)'0' and <= (byte)'9') count++;
        return count;
    }

    /// <summary>The start of a frame for a reason, cut short so a large frame is not logged whole.</summary>
    private static string Shown(ReadOnlySpan<byte> frame) => Encoding.UTF8.GetString(frame[..Math.Min(frame.Length, 16)]);
}
