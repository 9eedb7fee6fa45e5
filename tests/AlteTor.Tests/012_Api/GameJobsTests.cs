/*
 * Tests two client jobs against GameServerApp, a stub server started on a port the system picks,
 * each reached through an OnlineApp. The clock sync copies the universe state into the client's
 * clocks from a single reading. The report gateway refuses a report before anything reaches the
 * server.
 */
using AlteTor.Api.Reports;
using AlteTor.Contracts.Api;
using AlteTor.Stubs.GameServer;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class GameJobsTests
{
    [Fact]
    public async Task The_clock_sync_sets_the_universe_clock_from_one_reading()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        // Pausing for maintenance gives the reading a paused flag, a maintenance flag and a time,
        // all three of which the client clock must copy.
        server.State.Pause(UniversePauseReason.Maintenance);

        Assert.True(await app.Run(app.ClockSync.ReadAsync()));
        Assert.True(app.ServerClock.IsSynchronized);
        Assert.Equal((true, true, server.State.UniverseTime), (app.UniverseClock.IsPaused, app.UniverseClock.UnderMaintenance, app.UniverseClock.NowUt));
    }

    [Fact]
    public async Task A_report_under_a_name_the_wire_lacks_is_refused_without_sending()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        var reports = new HttpClientReportGateway(app.Online.Api.Anonymous, app.Online.Caller);
        var report = new ClientReport(ClientReportKind.Crash, Guid.NewGuid(), "1.0.0", "nightly", "linux", "x86_64", DateTimeOffset.UtcNow, null, null);

        // Refused comes back while the server's report list stays empty, so the report was never
        // sent.
        Assert.Equal(ClientReportOutcome.Refused, await reports.SubmitAsync(report, CancellationToken.None));
        Assert.Empty(server.State.ClientReports);
    }
}
