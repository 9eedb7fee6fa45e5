/*
 * Tests the crash-report path of the app against a game server started on a free loopback port,
 * plus the diagnostics text a player can copy. A CrashRecovery that is begun but never ended
 * leaves a record behind. The next start finds that record in RecoverAsync and hands it to
 * SendPendingAsync, which posts it as a client report. StartAsync runs one start in that fixed
 * order (Begin, RecoverAsync, SendPendingAsync, End), and the tests chain several starts over the
 * same app root to follow a report from one run into the next.
 */
using AlteTor.Api.Reports;
using AlteTor.App;
using AlteTor.App.Diagnostics;
using AlteTor.Contracts.Api;
using AlteTor.Core.Logging;
using AlteTor.Stage;
using AlteTor.Stubs.GameServer;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.AppFeedback;

public sealed class CrashReportTests
{
    [Fact]
    public async Task A_crash_recorded_in_one_run_is_found_at_the_next_start_and_sent_as_a_client_report()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        // The crashed run is dated five minutes back, so the report's uptimeSeconds metric should
        // come to about 300; the assertion below allows 299 to 301.
        var crashed = new CrashRecovery(Options(app, DateTimeOffset.UtcNow.AddMinutes(-5)));
        crashed.Begin();
        // Thrown gives an exception that was really thrown, so it carries a stack trace for the
        // report's Stack.
        crashed.RecordCrash(Thrown());

        await StartAsync(app, sendAllowed: true, crashFound: true);

        ClientReportRequestDto report;
        // The server's collections are read under its Gate lock, as the server itself uses them.
        lock (app.Server.State.Gate)
            report = Assert.Single(app.Server.State.ClientReports);
        Assert.Equal((ClientReportRequestDtoKind.Field0, "1.0.0", ClientReportRequestDtoChannel.Beta, ClientReportRequestDtoArch.X86_64),
            (report.Kind, report.Version, report.Channel, report.Arch));
        Assert.NotEqual(Guid.Empty, report.InstallId);
        // The stack starts with the exception's type and message, and the file paths in its frames
        // are replaced by [path] while line numbers remain.
        Assert.StartsWith("System.InvalidOperationException: The mill stopped.\n", report.Stack);
        Assert.Contains(" in [path]:line ", report.Stack);
        Assert.InRange(report.Metrics!["uptimeSeconds"], 299, 301);
        // Once a start has ended cleanly, no last-run file is left under the app's root.
        Assert.False(File.Exists(Path.Combine(app.Root, LastRun.FileName)));
    }

    [Fact]
    public void The_diagnostics_report_carries_the_facts_and_the_recent_log_with_private_data_scrubbed()
    {
        // Up to 500 lines are kept and 50 are sent; only one line is logged here, so the report
        // reads "Last 1 log lines".
        var recent = new RecentLogLines(linesKept: 500, linesSent: 50);
        using var log = new ClientLog(TimeProvider.System, [recent]);
        log.Warning("session", "Signed in as cleo@example.org", new LogField("header", "Bearer abc.def-42"));
        // The line is flushed so it reaches the RecentLogLines sink before Lines() is read.
        log.Flush();

        var report = DiagnosticsReport.Write(new DiagnosticsFacts(
            "1.0.0", BuildChannel.Beta, "65ea728", "2026-10-26T07:29:30Z", "Linux 6.8, x86_64", "Radeon, AMD, driver unknown",
            "forward_plus on vulkan", QualityTier.High, 0.75, 1.25, 1.25, ["2560×1440 at 125% (this window)"], "en",
            new DateTimeOffset(2026, 11, 2, 9, 30, 0, TimeSpan.Zero)), recent.Lines());

        Assert.StartsWith("AlteTor 1.0.0 (beta, commit 65ea728, built 2026-10-26T07:29:30Z)\nCopied at 2026-11-02T09:30:00Z\n", report);
        Assert.Contains("Quality: high, stage 3D scale 0.75\nInterface scale: 125% (content scale 1.25)\n", report);
        Assert.Contains("\nLast 1 log lines:\n", report);
        // The logged field is written as name=value, and both the email and the bearer token are
        // scrubbed.
        Assert.Contains("Signed in as [email] header=Bearer [token]\n", report);
        Assert.DoesNotContain("cleo@", report);
    }

    [Fact]
    public async Task A_report_that_could_not_be_sent_goes_at_a_later_start_and_none_goes_while_reports_are_off()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        // Begin without End leaves a crash for the next start to find.
        new CrashRecovery(Options(app, DateTimeOffset.UtcNow.AddMinutes(-2))).Begin();
        // With the network down, the first start still finds the crash and marks it Reported, but
        // the report cannot reach the server until a later start.
        app.Network.Down = true;
        await StartAsync(app, sendAllowed: true, crashFound: true);
        app.Network.Down = false;
        await StartAsync(app, sendAllowed: true, crashFound: false);
        lock (app.Server.State.Gate)
            Assert.Single(app.Server.State.ClientReports);

        new CrashRecovery(Options(app, DateTimeOffset.UtcNow.AddMinutes(-1))).Begin();
        // While reports are off, the crash is found but not reported, and the next start with
        // reports allowed sends nothing more: the count stays at one.
        await StartAsync(app, sendAllowed: false, crashFound: true);
        await StartAsync(app, sendAllowed: true, crashFound: false);
        lock (app.Server.State.Gate)
            Assert.Single(app.Server.State.ClientReports);
    }

    /// <summary>One start as the host runs it: begin, recover, send what waits, end cleanly.</summary>
    private static async Task StartAsync(OnlineApp app, bool sendAllowed, bool crashFound)
    {
        var crashes = new CrashRecovery(Options(app, DateTimeOffset.UtcNow, sendAllowed));
        crashes.Begin();
        var crash = await crashes.RecoverAsync(CancellationToken.None);
        await crashes.SendPendingAsync(CancellationToken.None);
        crashes.End();
        Assert.Equal(crashFound, crash is not null);
        // Reported is expected only when a crash was found and sending was allowed.
        Assert.Equal(crashFound && sendAllowed, crash?.Reported == true);
    }

    /// <summary>
    /// sendAllowed is passed as a delegate, so the value captured for this start is what the
    /// recovery asks for when it decides whether to send.
    /// </summary>
    private static CrashRecoveryOptions Options(OnlineApp app, DateTimeOffset startedAt, bool sendAllowed = true) => new(
        app.Root, Path.Combine(app.Root, "logs"), null, "1.0.0", BuildChannel.Beta, new UpdatePlatform("linux", "x86_64"),
        startedAt, new HttpClientReportGateway(app.Online.Api.Anonymous, app.Online.Caller), () => sendAllowed, TimeProvider.System,
        app.Log, Guid.NewGuid);

    /// <summary>
    /// Throwing and catching fills in the exception's stack trace, which a merely constructed
    /// exception would lack.
    /// </summary>
    private static InvalidOperationException Thrown()
    {
        try
        {
            throw new InvalidOperationException("The mill stopped.");
        }
        catch (InvalidOperationException error)
        {
            return error;
        }
    }
}
