/*
 * Tests a development launch that replays a recorded fixture instead of talking to a real server.
 * A folder under fixtures/<name> in a temporary root holds a file with a start time, a refresh
 * token and recorded HTTP responses. Fixture.ForLaunch finds it through the --fixture switch, and
 * the fixture then supplies a clock, a token vault, an HTTP transport and a WebSocket transport.
 * NextAsync reassembles one socket message from its fragments for SocketIoCodec to decode.
 */
using System.Net;
using System.Text;
using AlteTor.App;
using AlteTor.App.Harness;
using AlteTor.Core.Logging;
using AlteTor.Realtime;

namespace AlteTor.Tests.App.Shell;

public sealed class FixtureTests : IDisposable
{
    /// <summary>
    /// A fresh temporary root for each test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("altetor-fixtures-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task A_development_launch_on_a_fixture_replays_its_recording()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "fixtures", "signed-in")).FullName;
        File.WriteAllText(Path.Combine(folder, Fixture.FileName), """
            {"now": "2026-10-26T09:00:00Z", "refreshToken": "refresh-1",
             "responses": [{"method": "GET", "pathAndQuery": "/v1/universe/clock?at=now", "status": 200, "body": {"ut": 5}}]}
            """);
        var time = new TestClock();
        using var log = new ClientLog(time, []);
        string[] args = ["--fixture=signed-in"];

        // A release build ignores the switch and gets no fixture; a development build naming a
        // missing folder throws.
        Assert.Null(Fixture.ForLaunch(LaunchOptions.Parse(args, developmentBuild: false), _root, time, log));
        Assert.Throws<FixtureException>(() => Fixture.ForLaunch(LaunchOptions.Parse(["--fixture=absent"], developmentBuild: true), _root, time, log));
        var fixture = Fixture.ForLaunch(LaunchOptions.Parse(args, developmentBuild: true), _root, time, log)!;

        // The clock starts at the recorded time and moves with the test clock, so five seconds
        // advanced reads as five seconds past it.
        var clock = fixture.CreateClock();
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(new DateTimeOffset(2026, 10, 26, 9, 0, 5, TimeSpan.Zero), clock.GetUtcNow());
        Assert.Equal("refresh-1", await fixture.CreateVault().ReadAsync(CancellationToken.None));

        using var client = new HttpClient(fixture.CreateTransport(log)) { BaseAddress = Fixture.ApiOrigin };
        var recorded = await client.GetAsync("/v1/universe/clock?at=now");
        // The recorded status and body come back verbatim.
        Assert.Equal((HttpStatusCode.OK, "{\"ut\": 5}"), (recorded.StatusCode, await recorded.Content.ReadAsStringAsync()));
        // Responses match on method as well as path, so a POST to the recorded GET path is not
        // found.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/v1/universe/clock?at=now", null)).StatusCode);

        using var socket = await fixture.CreateWebSocketTransport().OpenAsync(EndpointUri.Handshake(Fixture.ApiOrigin), new Dictionary<string, string>(), CancellationToken.None);
        // The socket opens with an Open packet; a connect is answered with Connected carrying the
        // fixture's fixed Sid.
        Assert.IsType<SocketIoPacket.Open>(await NextAsync(socket));
        await socket.SendTextAsync(SocketIoCodec.EncodeConnect("access", "0.5.4"), CancellationToken.None);
        Assert.Equal(new SocketIoPacket.Connected(FixtureSocket.Sid), await NextAsync(socket));
    }

    /// <summary>One whole message, read through a buffer smaller than most frames.</summary>
    private static async Task<SocketIoPacket> NextAsync(IWebSocketConnection socket)
    {
        var message = new List<byte>();
        var buffer = new byte[8];
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // Only the first part.Count bytes of the buffer belong to this read; the rest may be
            // left from an earlier one.
            message.AddRange(buffer.AsSpan(0, part.Count));
            // Decodes once the final fragment arrives; until then the loop keeps receiving.
            if (part.EndOfMessage) return SocketIoCodec.Decode([.. message]);
        }
    }
}
