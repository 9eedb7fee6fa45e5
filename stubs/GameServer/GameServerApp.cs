// A stand-in for the game's backend: the in-memory server that answers the routes the AlteTor.Contracts
// clients call, for running the client and its tests on this machine.
using AlteTor.Contracts;
using AlteTor.Core;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace AlteTor.Stubs.GameServer;

/// <summary>
/// The running stand-in: started on the addresses it is given (port 0 picks a free one), holding its whole
/// world in <see cref="State"/>. Each area maps its own routes from its own file.
/// </summary>
public sealed partial class GameServerApp : IDisposable
{
    private readonly WebApplication _app;

    private GameServerApp(WebApplication app, GameState state, Uri url)
    {
        _app = app;
        State = state;
        Url = url;
    }

    /// <summary>Where it listens, e.g. <c>http://127.0.0.1:5080/</c>.</summary>
    public Uri Url { get; }

    /// <summary>Everything it holds; a test reads the mailed codes and sets what only a test may set here.</summary>
    public GameState State { get; }

    /// <summary>Starts on one address, e.g. <c>http://127.0.0.1:0</c> for a free loopback port.</summary>
    public static GameServerApp Start(string url, TimeProvider? time = null) => Start(["--urls", url], time);

    /// <summary>Starts with the command line's settings (<c>--urls</c>, logging).</summary>
    public static GameServerApp Start(string[] args, TimeProvider? time = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(json =>
        {
            json.SerializerOptions.DefaultIgnoreCondition = Wire.Options.DefaultIgnoreCondition;
            foreach (var converter in Wire.Options.Converters) json.SerializerOptions.Converters.Add(converter);
        });
        var app = builder.Build();
        var state = new GameState(time ?? TimeProvider.System, app.Logger);

        // Ahead of the version refusal: the realtime endpoint refuses an old client in its own connect error.
        MapRealtime(app, state);
        app.Use(async (http, next) =>
        {
            if (VersionRefusal(http, state) is { } refusal)
                await refusal.ExecuteAsync(http);
            else
                await next(http);
        });
        MapAuth(app, state);
        MapAccount(app, state);
        MapCompanies(app, state);
        MapGameData(app, state);
        MapPlanner(app, state);
        MapPremium(app, state);
        MapAnnouncements(app, state);
        MapRoadmap(app, state);
        MapTransparency(app, state);
        MapReports(app, state);
        MapUpdates(app, state);
        MapUniverse(app, state);
        MapFeedback(app, state);
        MapAdmin(app, state);

        app.StartAsync().GetAwaiter().GetResult();
        return new GameServerApp(app, state, Address(app));
    }

    /// <summary>The address a started app listens on, ending in a slash.</summary>
    internal static Uri Address(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/");

    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    /// <summary>A refusal in the wire's form: <c>{"code", "message", …}</c> with the fields the client reads.</summary>
    internal static IResult Refuse(int status, string code, string message, params (string Name, object? Value)[] fields)
    {
        var body = new Dictionary<string, object?> { ["code"] = code, ["message"] = message };
        foreach (var (name, value) in fields) body[name] = value;
        return Results.Json(body, Wire.Options, statusCode: status);
    }

    internal static IResult Json(object value, int status = 200) => Results.Json(value, Wire.Options, statusCode: status);

    /// <summary>The first rows of a list: as many as asked (1 to 200; <paramref name="fallback"/> when not asked), and whether more follow.</summary>
    internal static (List<T> Page, bool More) Page<T>(IEnumerable<T> rows, int? limit, int fallback)
    {
        var size = Math.Clamp(limit ?? fallback, 1, 200);
        var page = rows.Take(size + 1).ToList();
        if (page.Count <= size) return (page, false);
        page.RemoveAt(size);
        return (page, true);
    }

    /// <summary>A client that reports a version older than the one required is refused with 426 everywhere but the update feed, where it asks for the version it must take.</summary>
    private static IResult? VersionRefusal(HttpContext http, GameState state)
    {
        var required = state.RequiredClientVersion;
        var reported = http.Request.Headers["X-Client-Version"].ToString();
        if (required is null || reported.Length == 0 || http.Request.Path.StartsWithSegments("/v1/client-releases/update")
            || SemVer.Parse(reported) is not { } client || SemVer.Parse(required) is not { } floor
            || SemVer.Compare(client, floor) >= 0)
            return null;
        return Refuse(StatusCodes.Status426UpgradeRequired, "CLIENT_OUTDATED", "This client is older than the server accepts.",
            ("requiredVersion", required), ("latestVersion", state.LatestClientVersion));
    }
}
