using AlteTor.Api.Site;
using AlteTor.Api.Transparency;
using AlteTor.App;
using AlteTor.App.Notifications;
using AlteTor.App.Roadmap;
using AlteTor.App.Transparency;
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
        var online = _app.Online;
        var publicContent = new HttpPublicContentGateway(online.Api.Anonymous, online.Caller);
        lock (_server.State.Gate)
            _server.State.Roadmap = new RoadmapDto { Revision = 1, Phases = [new RoadmapPhaseDto { Id = "p1", Code = "P1", Title = new() { En = "Ships" } }] };
        using var roadmap = new RoadmapReader(publicContent, _app.Reactor, _app.Main);
        using var transparency = new TransparencyReader(new TransparencyReaderOptions(
            new HttpPublicTransparencyGateway(online.Api.Anonymous, online.Caller), _app.Reactor, _app.Main, TimeProvider.System));
        // Read before anyone signs in.
        await _app.Run(roadmap.OpenAsync());
        await _app.Run(transparency.OpenAsync());
        Assert.Equal(("P1", true), (roadmap.View.Value.Roadmap!.Phases.Single().Code, transparency.View.Value.NothingPublished));

        // Wired as AppHost wires them.
        var notices = new Notices(() => new ClientSettings());
        var sources = new NotificationSources(notices, TimeProvider.System);
        using var heard = sources.Attach(online.Realtime, _app.UniverseClock, _app.Reactor);
        var board = new AnnouncementBoard(TimeProvider.System, _app.Reactor);
        board.Toasted += sources.Announcement;
        online.Realtime.Announcement += board.Hear;
        using var catchUp = new AnnouncementCatchUp(publicContent, board, _app.Main, _app.Log);
        online.Realtime.Reconnected += () => catchUp.CatchUpAsync();

        await _app.EnrolledAsync("fay@example.org");
        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        var toast = Publish(AnnouncementDtoForm.Toast, "Servers move tonight");
        await _app.Until(() => notices.Centre.Entries.Any(entry => entry.Notification.RepeatKey == $"announcement:{toast}"));

        // A banner published while the channel is down is read again once it reconnects.
        online.Realtime.Stop();
        var banner = Publish(AnnouncementDtoForm.Banner, "Maintenance on Sunday");
        // The stand-in looks for changes every 100 ms; by now it has sent this one to no one.
        await Task.Delay(TimeSpan.FromSeconds(1));
        online.Realtime.Start();
        await _app.Until(() => online.Realtime.Status.Value == RealtimeStatus.Connected);
        Assert.Null(board.Banner.Value);
        online.Realtime.OnClockJumped(new ClockJump(TimeSpan.FromHours(1), TimeSpan.Zero, TimeSpan.Zero));
        await _app.Until(() => board.Banner.Value?.Id == banner.ToString());
    }

    [Fact]
    public async Task A_scheduled_update_gives_the_countdown_notice()
    {
        await _app.EnrolledAsync("gil@example.org");
        await _app.Until(() => _app.Online.Realtime.Status.Value == RealtimeStatus.Connected);
        var now = DateTimeOffset.UtcNow;
        var scheduled = new ReleaseRegistration("0.6.0", "", now.AddMinutes(10), now);
        // Registered as the releases desk registers it; the stand-in sends client.update.scheduled.
        lock (_server.State.Gate)
            _server.State.Admin.Registrations.Add(scheduled);
        await _app.Until(() => UpdateNotice.Banner(_app.Online.Updates, now) is not null);

        var banner = UpdateNotice.Banner(_app.Online.Updates, now)!;
        Assert.Equal(("0.6.0", false, true), (banner.Version, banner.LastMinute, banner.CanInstallNow));
        Assert.Equal("update.indicator.scheduled", banner.Indicator.Key);
        var fold = new UpdateBannerFold { Banner = banner };
        fold.Collapse();
        Assert.Equal((false, true), (fold.ShowsBanner, fold.ShowsIndicator));

        var lastMinute = UpdateNotice.Banner(_app.Online.Updates, scheduled.EnforceAt.AddSeconds(-30))!;
        Assert.True(lastMinute.LastMinute && UpdateNotice.Announces(banner, lastMinute));
    }

    private Guid Publish(AnnouncementDtoForm form, string text)
    {
        var id = Guid.NewGuid();
        lock (_server.State.Gate)
            _server.State.Announcements.Add(new AnnouncementDto
            {
                Id = id, Form = form, StartsAt = DateTimeOffset.UtcNow.AddMinutes(-1), Text = new LocalizedTextDto { En = text, PtBR = text },
            });
        return id;
    }
}
