// A stand-in for the game's backend: the crash and performance reports clients send, kept in memory.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>The reports received, oldest first.</summary>
    public List<ClientReportRequestDto> ClientReports { get; } = [];
}

public sealed partial class GameServerApp
{
    private const int MaxReportBytes = 102_400;

    private static void MapReports(WebApplication app, GameState state) =>
        app.MapPost("/v1/client-reports", (ClientReportRequestDto body, HttpContext http) =>
        {
            if (http.Request.ContentLength > MaxReportBytes)
                return Refuse(413, "PAYLOAD_TOO_LARGE", "A report is at most 100 KiB.");
            if (body.InstallId == Guid.Empty || body.Version.Length == 0 || !Enum.IsDefined(body.Kind))
                return Refuse(400, "VALIDATION_FAILED", "A report names its kind, installation and version.");
            lock (state.Gate) state.ClientReports.Add(body);
            state.Log.LogInformation("Client report: {Kind} from {Version} on {Target}/{Arch}", body.Kind, body.Version, body.Target, body.Arch);
            return Results.Accepted();
        });
}
