using System.Text.Json;
using AlteTor.Core.Logging;
using AlteTor.Realtime;
using AlteTor.Session;

namespace AlteTor.App.Harness;

/// <summary>
/// A recorded account to boot into without a server (<c>--fixture=NAME</c>, a development build's
/// switch). The folder <c>fixtures/NAME</c> under the resource root holds <c>fixture.json</c>: the
/// instant the recording was made (<c>now</c>), the account's refresh token (<c>refreshToken</c>,
/// absent for a signed-out fixture) and the recorded exchanges (<c>responses</c>: method,
/// pathAndQuery, status and the JSON body). The fixture supplies the clock, vault, transports and
/// API origin in place of the real ones.
/// </summary>
public sealed class Fixture
{
    /// <summary>The file a fixture folder holds.</summary>
    public const string FileName = "fixture.json";

    private readonly DateTimeOffset? _now;
    private readonly string? _refreshToken;
    private readonly IReadOnlyList<FixtureResponse> _responses;
    private readonly TimeProvider _time;
    private readonly long _started;

    private Fixture(DateTimeOffset? now, string? refreshToken, IReadOnlyList<FixtureResponse> responses, TimeProvider time)
    {
        _now = now;
        _refreshToken = refreshToken;
        _responses = responses;
        _time = time;
        _started = time.GetTimestamp();
    }

    /// <summary>The origin every fixture answers on. The reserved <c>.invalid</c> host never resolves, so nothing
    /// leaves the machine.</summary>
    public static Uri ApiOrigin { get; } = new("http://fixture.invalid");

    /// <summary>The fixture the launch names, or null on a normal launch.</summary>
    /// <param name="resourceRoot">The folder <c>fixtures</c> sits in.</param>
    /// <exception cref="FixtureException">The named fixture is missing or unreadable.</exception>
    public static Fixture? ForLaunch(LaunchOptions options, string resourceRoot, TimeProvider time, ClientLog log)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(resourceRoot);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);
        if (options.Fixture is not { } name)
        {
            return null;
        }

        var path = Path.Combine(resourceRoot, "fixtures", name, FileName);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var now = root.TryGetProperty("now", out var instant) ? instant.GetDateTimeOffset() : (DateTimeOffset?)null;
            var token = root.TryGetProperty("refreshToken", out var stored) ? stored.GetString() : null;
            var responses = root.TryGetProperty("responses", out var recorded)
                ? recorded.EnumerateArray().Select(response => new FixtureResponse(
                    response.GetProperty("method").GetString()!,
                    response.GetProperty("pathAndQuery").GetString()!,
                    response.GetProperty("status").GetInt32(),
                    response.TryGetProperty("body", out var body) ? body.GetRawText() : "")).ToList()
                : [];
            log.Info("fixture", "Replaying a recorded fixture.", new LogField("fixture", name), new LogField("responses", responses.Count));
            return new Fixture(now, token, responses, time);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new FixtureException($"The fixture '{name}' cannot be read from {path}.", error);
        }
    }

    /// <summary>The recording's clock: its instant, moving on with the real time since launch; the real clock when the
    /// fixture names no instant.</summary>
    public TimeProvider CreateClock() => _now is { } now ? new RecordedClock(now, _started, _time) : _time;

    /// <summary>A vault in memory that holds the fixture's refresh token, never the system's key store.</summary>
    public ITokenVault CreateVault() => new MemoryTokenVault(_refreshToken);

    /// <summary>The HTTP transport that answers from the recorded exchanges.</summary>
    public HttpMessageHandler CreateTransport(ClientLog log) => new FixtureTransport(_responses, log);

    /// <summary>The realtime socket, answered in memory.</summary>
    public IWebSocketTransport CreateWebSocketTransport() => new FixtureSocket(_time);

    /// <summary>The recorded instant plus what has passed since the launch.</summary>
    private sealed class RecordedClock(DateTimeOffset now, long started, TimeProvider time) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now + time.GetElapsedTime(started);
    }
}
