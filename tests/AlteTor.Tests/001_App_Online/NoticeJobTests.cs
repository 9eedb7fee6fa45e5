/*
 * Checks how server announcements, the roadmap, transparency data and scheduled updates reach the
 * client, using a server in the same process whose State the tests edit under its Gate lock. Each
 * test owns a server and an OnlineApp, disposed app first. Publish adds an announcement that
 * started a minute ago and returns its id. The announcement test uses a second signed-in app as a
 * witness: once it has heard a banner, the server has pushed it, so the first app, offline at that
 * moment, can be checked for catching up.
 */
using AlteTor.App.Updates;
using AlteTor.Contracts.Api;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Realtime;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.App.Online;

public sealed class NoticeJobTests : IDisposable
{
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");
    private readonly OnlineApp _app;

    public NoticeJobTests() => _app = new OnlineApp(_server);

    public void Dispose()
    {
        _app.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task Announcements_reach_the_board_and_the_centre_and_catch_up_after_a_reconnect()
    {
        var (online, board) = (_app.Online, _app.Announcements);
        // Roadmap revision 1 with a single phase.
        lock (_server.State.Gate)
            _server.State.Roadmap = new RoadmapDto { Revision = 1, Phases = [new RoadmapPhaseDto { Id = "p1", Code = "P1", Title = new() { En = "Ships" } }] };
        // Read before anyone signs in.
        await _app.Run(_app.Roadmap.OpenAsync());
        await _app.Run(_app.Transparency.OpenAsync());
        // Expects the one phase's code and an empty transparency view.
        Assert.Equal(("P1", true), (_app.Roadmap.View.Value.Roadmap!.Phases.Single().Code, _app.Transparency.View.Value.NothingPublished));

        // A second client on the same server, disposed when the test ends.
        using var other = new OnlineApp(_server);
        await other.SignUpAsync("gia@example.org");
        await _app.EnrolledAsync("fay@example.org");
        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        await other.Until(() => other.Online.Realtime.Status.Value == RealtimeStatus.Connected);
        var toast = Publish(AnnouncementDtoForm.Toast, "Servers move tonight");
        // A toast lands in the notice centre with the repeat key announcement:<id>, which is how
        // the wait recognises it.
        await _app.Until(() => _app.Notices.Centre.Entries.Any(entry => entry.Notification.RepeatKey == $"announcement:{toast}"));

        // A banner published while the channel is down is read again once it reconnects.
        online.Realtime.Stop();
        var banner = Publish(AnnouncementDtoForm.Banner, "Maintenance on Sunday");
        // Once a player still connected has heard it, the stand-in has sent it, and not to this channel.
        await other.Until(() => other.Announcements.Banner.Value?.Id == banner.ToString());
        // Reconnecting alone does not bring back the missed banner; the board stays empty until a
        // catch-up is triggered.
        online.Realtime.Start();
        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        Assert.Null(board.Banner.Value);
        // Reporting a clock jump to the realtime client makes it read announcements again, after
        // which the missed banner appears.
        online.Realtime.OnClockJumped(new ClockJump(TimeSpan.FromHours(1), TimeSpan.Zero, TimeSpan.Zero));
        await _app.Until(() => board.Banner.Value?.Id == banner.ToString());
    }

    [Fact]
    public async Task A_scheduled_update_gives_the_countdown_notice()
    {
        await _app.EnrolledAsync("gil@example.org");
        await _app.Until(() => _app.Online.Realtime.Status.Value == RealtimeStatus.Connected);
        var now = DateTimeOffset.UtcNow;
        // Enforced ten minutes after now.
        var scheduled = new ReleaseRegistration("0.6.0", "", now.AddMinutes(10), now);
        // Registered as the releases desk registers it; the stand-in sends client.update.scheduled.
        lock (_server.State.Gate)
            _server.State.Admin.Registrations.Add(scheduled);
        // The banner appears once the scheduled-update event has reached the client's update
        // state.
        await _app.Until(() => UpdateNotice.Banner(_app.Online.Updates, now) is not null);

        var banner = UpdateNotice.Banner(_app.Online.Updates, now)!;
        // Ten minutes out is not the last minute, and installing now is offered.
        Assert.Equal(("0.6.0", false, true), (banner.Version, banner.LastMinute, banner.CanInstallNow));
        Assert.Equal("update.indicator.scheduled", banner.Indicator.Key);
        var fold = new UpdateBannerFold { Banner = banner };
        // Collapsing hides the banner but keeps the indicator.
        fold.Collapse();
        Assert.Equal((false, true), (fold.ShowsBanner, fold.ShowsIndicator));

        // Asked thirty seconds before enforcement, the same registration gives a last-minute
        // banner, and Announces reports it as new compared with the earlier banner.
        var lastMinute = UpdateNotice.Banner(_app.Online.Updates, scheduled.EnforceAt.AddSeconds(-30))!;
        Assert.True(lastMinute.LastMinute && UpdateNotice.Announces(banner, lastMinute));
    }

    private Guid Publish(AnnouncementDtoForm form, string text)
    {
        // The id is returned so callers can match the announcement by id or by its repeat key.
        var id = Guid.NewGuid();
        lock (_server.State.Gate)
            _server.State.Announcements.Add(new AnnouncementDto
            {
                Id = id, Form = form, StartsAt = DateTimeOffset.UtcNow.AddMinutes(-1), Text = new LocalizedTextDto { En = text, PtBR = text },
            });
        return id;
    }
}
