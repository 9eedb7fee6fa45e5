// A stand-in for the game's backend: the realtime endpoint. Engine.IO v4 straight onto a WebSocket at
// /socket.io/, carrying Socket.IO v5 for the one namespace the client joins, /realtime: the open packet,
// the connect answered with an ack or a connect error carrying its code, the pings, and the events the
// server's own state changes send (RealtimeEvents.cs).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AlteTor.Contracts;
using AlteTor.Contracts.Realtime;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static void MapRealtime(WebApplication app, GameState state)
    {
        var hub = new RealtimeHub(state);
        var stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets();
        app.Map("/socket.io", socketIo => socketIo.Run(http => hub.RunAsync(http, stopping)));
        _ = hub.WatchAsync(stopping);
    }

    /// <summary>The connected sockets, and what each one is told.</summary>
    private sealed partial class RealtimeHub(GameState state)
    {
        private const string Namespace = "/realtime";
        private const int MaxPayload = 1_000_000;
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(20);

        /// <summary>The sockets joined to /realtime: only these are sent events.</summary>
        private readonly ConcurrentDictionary<Client, Guid> _joined = new();

        /// <summary>One socket, from its open packet to its end.</summary>
        public async Task RunAsync(HttpContext http, CancellationToken stopping)
        {
            if (!http.WebSockets.IsWebSocketRequest || http.Request.Query["EIO"] != "4" || http.Request.Query["transport"] != "websocket")
            {
                http.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, stopping);
            var client = new Client(socket, GameState.Token(15));
            Task heartbeat = Task.CompletedTask;
            try
            {
                await client.SendAsync("0" + JsonSerializer.Serialize(new
                {
                    sid = client.Sid, upgrades = Array.Empty<string>(),
                    pingInterval = (int)PingInterval.TotalMilliseconds, pingTimeout = (int)PingTimeout.TotalMilliseconds, maxPayload = MaxPayload,
                }), ended.Token);
                heartbeat = HeartbeatAsync(client, ended);
                await ReceiveAsync(http, client, ended.Token);
            }
            catch (Exception error) when (error is OperationCanceledException or WebSocketException) { }
            finally
            {
                _joined.TryRemove(client, out _);
                await ended.CancelAsync();
                await heartbeat;
            }
        }

        /// <summary>A ping every interval; a pong must come back within the timeout, or the socket ends.</summary>
        private static async Task HeartbeatAsync(Client client, CancellationTokenSource ended)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(PingInterval, ended.Token);
                    while (client.Pongs.CurrentCount > 0) await client.Pongs.WaitAsync(ended.Token);
                    await client.SendAsync("2", ended.Token);
                    if (!await client.Pongs.WaitAsync(PingTimeout, ended.Token))
                    {
                        await ended.CancelAsync();
                        return;
                    }
                }
            }
            catch (Exception error) when (error is OperationCanceledException or WebSocketException) { }
        }

        private async Task ReceiveAsync(HttpContext http, Client client, CancellationToken ended)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            while (true)
            {
                var received = await client.Socket.ReceiveAsync(buffer, ended);
                if (received.MessageType == WebSocketMessageType.Close) return;
                if (received.MessageType == WebSocketMessageType.Binary || message.Length + received.Count > MaxPayload)
                {
                    await client.Socket.CloseOutputAsync(received.MessageType == WebSocketMessageType.Binary
                        ? WebSocketCloseStatus.InvalidMessageType : WebSocketCloseStatus.MessageTooBig, null, ended);
                    return;
                }

                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                switch (text)
                {
                    case "3":
                        client.Pongs.Release();
                        break;
                    case "1":
                        return;
                    case ['4', '0', ..]:
                        await ConnectAsync(http, client, text[2..], ended);
                        break;
                    case ['4', '1', ..]:
                        _joined.TryRemove(client, out _);
                        break;
                }
            }
        }

        /// <summary>
        /// The connect for a namespace: refused for any but /realtime, for a client older than the
        /// server accepts (the same rule and body as the HTTP 426) and for a missing or invalid access
        /// token; otherwise acknowledged, followed by the universe clock as it stands.
        /// </summary>
        private async Task ConnectAsync(HttpContext http, Client client, string packet, CancellationToken ended)
        {
            var comma = packet.IndexOf(',');
            var space = packet.StartsWith('/') ? comma < 0 ? packet : packet[..comma] : "/";
            if (space != Namespace)
            {
                await client.SendAsync("44" + (space == "/" ? "" : space + ",") + """{"message":"Invalid namespace"}""", ended);
                return;
            }

            string? token = null;
            try
            {
                using var auth = JsonDocument.Parse(comma < 0 ? "{}" : packet[(comma + 1)..]);
                if (auth.RootElement.ValueKind == JsonValueKind.Object && auth.RootElement.TryGetProperty("token", out var found) && found.ValueKind == JsonValueKind.String)
                    token = found.GetString();
            }
            catch (JsonException) { }

            IResult? refusal = VersionRefusal(http, state);
            Account? account = null;
            if (refusal is null && string.IsNullOrEmpty(token))
                refusal = Refuse(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "Sign in first.");
            if (refusal is null)
            {
                // The HTTP routes read the token from the bearer header; here it came in the connect,
                // so it is put where the same check reads it.
                http.Request.Headers.Authorization = "Bearer " + token;
                lock (state.Gate) (account, _, refusal) = state.Caller(http);
            }

            if (refusal is IValueHttpResult { Value: Dictionary<string, object?> body })
            {
                var error = JsonSerializer.Serialize(new { message = body["message"], data = body }, Wire.Options);
                await client.SendAsync("44" + Namespace + "," + error, ended);
                return;
            }

            // Joined before the ack, so no event that follows the client's "connected" can miss it.
            _joined[client] = account!.Id;
            await client.SendAsync("40" + Namespace + "," + JsonSerializer.Serialize(new { sid = GameState.Token(15) }), ended);
            UniverseClockPayload clock;
            lock (state.Gate) clock = Clock();
            await client.SendAsync(Event("universe.clock", clock), ended);
        }

        /// <summary>Sends one event to every joined socket of an account, or to all when none is named.</summary>
        private async Task SendAsync(string name, object payload, Guid? accountId = null)
        {
            var frame = Event(name, payload);
            foreach (var (client, owner) in _joined)
            {
                if (accountId is null || owner == accountId)
                {
                    try { await client.SendAsync(frame, CancellationToken.None); }
                    catch (Exception error) when (error is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
                }
            }
        }

        /// <summary><c>42/realtime,["name",{…}]</c>; the payloads carry their wire names and enum spellings themselves.</summary>
        private static string Event(string name, object payload) =>
            "42" + Namespace + "," + JsonSerializer.Serialize<object[]>([name, payload]);

        /// <summary>One socket; a WebSocket takes one send at a time.</summary>
        private sealed class Client(WebSocket socket, string sid)
        {
            private readonly SemaphoreSlim _sending = new(1, 1);

            public WebSocket Socket { get; } = socket;

            public string Sid { get; } = sid;

            /// <summary>Released by each pong the client sends.</summary>
            public SemaphoreSlim Pongs { get; } = new(0);

            public async Task SendAsync(string text, CancellationToken cancel)
            {
                await _sending.WaitAsync(cancel);
                try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage: true, cancel); }
                finally { _sending.Release(); }
            }
        }
    }
}
