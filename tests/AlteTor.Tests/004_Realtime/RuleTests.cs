/*
 * Checks the Socket.IO codec and the realtime connector's retry rules without a network. Decode
 * turns one text frame into a packet record, and each unreadable frame shown becomes Malformed
 * rather than an exception. EncodeConnect and EndpointUri build the outgoing connect frame and
 * handshake address. The connector runs on a scripted client whose attempts end only when the test
 * reports an outcome, on a main thread whose queue the test runs, and on a test clock, so each
 * wait and status change is checked step by step.
 */
using System.Text;
using System.Text.Json;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Realtime;

namespace AlteTor.Tests.Realtime;

public sealed class RuleTests
{
    private static readonly DateTimeOffset Noon = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Decode takes the UTF-8 bytes of one frame.
    /// </summary>
    private static SocketIoPacket Decode(string frame) => SocketIoCodec.Decode(Encoding.UTF8.GetBytes(frame));

    [Fact]
    public void The_codec_reads_each_packet_and_turns_what_it_cannot_read_into_malformed()
    {
        // The open packet's millisecond intervals become TimeSpans, and maxPayload is kept as
        // given.
        Assert.Equal(new SocketIoPacket.Open("s1", TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(20), 1000000),
            Decode("""0{"sid":"s1","upgrades":[],"pingInterval":25000,"pingTimeout":20000,"maxPayload":1000000}"""));
        // In Engine.IO, type 2 is ping and type 1 is close.
        Assert.IsType<SocketIoPacket.Ping>(Decode("2"));
        Assert.IsType<SocketIoPacket.Close>(Decode("1"));
        // Socket.IO packets ride in Engine.IO message type 4: 0 is the connect acknowledgement
        // with its sid, 1 is a disconnect and 4 is a connect error.
        Assert.Equal(new SocketIoPacket.Connected("c1"), Decode("""40/realtime,{"sid":"c1"}"""));
        Assert.IsType<SocketIoPacket.Disconnect>(Decode("41/realtime,"));
        // The refusal takes its code and required version from data and its text from message, and
        // the absent latest version reads as empty.
        Assert.Equal(new SocketIoPacket.ConnectRefused("CLIENT_OUTDATED", "2.0.0", "", "too old"),
            Decode("""44/realtime,{"message":"too old","data":{"code":"CLIENT_OUTDATED","requiredVersion":"2.0.0"}}"""));

        // The payload outlives the frame it was read from, whose buffer is reused for the next one.
        var frame = Encoding.UTF8.GetBytes("""42/realtime,7["announcement",{"id":"a"}]""");
        var message = Assert.IsType<SocketIoPacket.Event>(SocketIoCodec.Decode(frame));
        frame.AsSpan().Fill((byte)' ');
        Assert.Equal(("announcement", "a"), (message.Name, message.Payload.GetProperty("id").GetString()));

        // Each of these decodes to Malformed: an empty frame, an unknown type, a ping with
        // trailing data, an open without maxPayload, a negative interval, a connect to the main
        // namespace, text after the event array, an event that is not an array, and an ack packet.
        foreach (var broken in new[]
        {
            "", "6", "21", """0{"sid":"s1","pingInterval":25000,"pingTimeout":20000}""",
            """0{"sid":"s1","pingInterval":-1,"pingTimeout":20000,"maxPayload":10}""",
            """40{"sid":"main namespace"}""", "42/realtime,[\"a\"] x", """42/realtime,{"a":1}""", "43/realtime,1[]",
        })
        {
            Assert.IsType<SocketIoPacket.Malformed>(Decode(broken));
        }

        // The token is written as JSON, so a quote in it cannot break out of the auth object.
        var connect = Encoding.UTF8.GetString(SocketIoCodec.EncodeConnect("a\"b", "1.0.0").Span);
        Assert.StartsWith("40/realtime,", connect);
        Assert.Equal("a\"b", JsonDocument.Parse(connect["40/realtime,".Length..]).RootElement.GetProperty("token").GetString());
        // https becomes wss, and the Engine.IO version 4 and websocket transport query are
        // appended after the origin's path.
        Assert.Equal("wss://api.example/v2/socket.io/?EIO=4&transport=websocket",
            EndpointUri.Handshake(new Uri("https://api.example/v2")).AbsoluteUri);
    }

    [Fact]
    public void A_lost_connection_waits_a_doubling_backoff_that_a_successful_connect_starts_over()
    {
        // Each test gets a fresh clock at noon, main thread, scripted client, recorder and token
        // source.
        var (time, main, client, handlers, tokens) = Parts();
        var connection = Connect(time, main, client, handlers, tokens);

        // With no jitter each wait is half its ceiling: 0.5 s, 1 s, 2 s.
        client.Report(new RealtimeOutcome.TransportLost("gone"));
        // Outcomes are handled on the main thread, so nothing changes until its queue runs.
        main.RunPending();
        Assert.Equal(Noon.AddSeconds(0.5), connection.NextAttemptAt);
        Assert.Equal(RealtimeStatus.Reconnecting, handlers.Statuses[^1]);

        // The timer itself starts the next attempt once the wait is over.
        time.Advance(TimeSpan.FromSeconds(0.5));
        main.RunPending();
        // Attempts counts RunAsync calls: the first one and the one the timer started.
        Assert.Equal(2, client.Attempts.Count);
        Assert.Null(connection.NextAttemptAt);
        client.Report(new RealtimeOutcome.TransportLost("gone"));
        main.RunPending();
        // A second loss in a row doubles the wait to 1 s.
        Assert.Equal(time.GetUtcNow().AddSeconds(1), connection.NextAttemptAt);

        // RetryNow skips the wait without resetting the backoff, and a protocol error counts as a
        // failure like a lost transport, so the next wait is 2 s.
        connection.RetryNow();
        main.RunPending();
        client.Report(new RealtimeOutcome.ProtocolError("odd"));
        main.RunPending();
        Assert.Equal(time.GetUtcNow().AddSeconds(2), connection.NextAttemptAt);

        connection.RetryNow();
        main.RunPending();
        // Accepted resets the backoff, so the disconnect that follows waits 0.5 s again.
        client.Report(new RealtimeOutcome.Accepted("s"));
        client.Report(new RealtimeOutcome.ServerDisconnect());
        main.RunPending();
        Assert.Equal(time.GetUtcNow().AddSeconds(0.5), connection.NextAttemptAt);
        // Each attempt reports Connecting and each failure Reconnecting, and Connected appears
        // only after Accepted.
        Assert.Equal([RealtimeStatus.Connecting, RealtimeStatus.Reconnecting, RealtimeStatus.Connecting, RealtimeStatus.Reconnecting,
            RealtimeStatus.Connecting, RealtimeStatus.Reconnecting, RealtimeStatus.Connecting, RealtimeStatus.Connected,
            RealtimeStatus.Reconnecting], handlers.Statuses);
        // None of these failures forces a token refresh.
        Assert.All(tokens.Forced, Assert.False);
    }

    [Fact]
    public void A_refused_token_is_fetched_fresh_another_refusal_only_retries_and_no_session_stops()
    {
        var (time, main, client, handlers, tokens) = Parts();
        var connection = Connect(time, main, client, handlers, tokens);

        // An invalid-access-token refusal makes the next attempt force a refresh, the true in
        // Forced.
        client.Report(new RealtimeOutcome.Refused("AUTH_INVALID_ACCESS_TOKEN", "", "", "expired"));
        main.RunPending();
        connection.RetryNow();
        main.RunPending();
        // Any other refusal code retries with a normal token request and does not stop the
        // connection.
        client.Report(new RealtimeOutcome.Refused("SERVER_BUSY", "", "", "busy"));
        main.RunPending();
        connection.RetryNow();
        main.RunPending();
        Assert.Equal([false, true, false], tokens.Forced);
        Assert.False(handlers.Stopped);

        // A null token means no session, so the next attempt stops the connection without calling
        // the client, and Attempts stays at 3.
        tokens.Next = null;
        client.Report(new RealtimeOutcome.TransportLost("gone"));
        main.RunPending();
        connection.RetryNow();
        main.RunPending();
        Assert.True(handlers.Stopped);
        Assert.Equal(RealtimeStatus.Disconnected, handlers.Statuses[^1]);
        Assert.Equal(3, client.Attempts.Count);
    }

    private static (TestClock, ManualMainThread, ScriptedClient, RecordedHandlers, CountedTokens) Parts() =>
        (new TestClock(Noon), new ManualMainThread(), new ScriptedClient(), new RecordedHandlers(), new CountedTokens());

    private static IRealtimeConnection Connect(TestClock time, ManualMainThread main, ScriptedClient client, RecordedHandlers handlers, CountedTokens tokens)
    {
        // Each call builds a new connector, so backoff state never carries from one test to
        // another.
        var connection = new RealtimeConnector(client, main, time, new ClientLog(time, []), () => 0.0)
            .Connect(new RealtimeConnectOptions(new Uri("http://127.0.0.1:1"), "1.0.0", tokens, handlers));
        // Runs the queued first attempt, so Attempts has one entry on return.
        main.RunPending();
        return connection;
    }

    /// <summary>Each attempt ends when the test reports its outcome.</summary>
    private sealed class ScriptedClient : ISocketIoClient
    {
        public List<Action<RealtimeOutcome>> Attempts { get; } = [];

        /// <summary>
        /// Reports to the latest attempt's callback, which throws if no attempt has started yet.
        /// </summary>
        public void Report(RealtimeOutcome outcome) => Attempts[^1](outcome);

        /// <summary>
        /// Returns at once, so the attempt stays open until Report is called, and the token and
        /// other arguments are ignored.
        /// </summary>
        public Task RunAsync(Uri apiOrigin, string accessToken, string clientVersion, Action<RealtimeOutcome> onOutcome, CancellationToken cancellationToken)
        {
            Attempts.Add(onOutcome);
            return Task.CompletedTask;
        }
    }

    private sealed class CountedTokens : IRealtimeAccessTokens
    {
        public List<bool> Forced { get; } = [];

        /// <summary>
        /// Setting it to null makes the source act as signed out.
        /// </summary>
        public string? Next { get; set; } = "token";

        public Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
        {
            // Records whether each request forced a refresh.
            Forced.Add(forceRefresh);
            return Task.FromResult(Next!);
        }
    }
}
