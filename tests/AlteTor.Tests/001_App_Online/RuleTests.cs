/*
 * Covers client rules that need little or no live server: starting with a stored session the
 * server cannot confirm, the launcher hello handshake and its report to the update level, and the
 * notification centre with do-not-disturb filtering. The first two tests build an OnlineApp over a
 * GameServerApp, the first over one already disposed so no request can succeed. The last two use
 * NotificationCenter and Notices directly with fixed times.
 */
using AlteTor.App;
using AlteTor.App.Entry;
using AlteTor.App.Notifications;
using AlteTor.App.Startup;
using AlteTor.App.Updates;
using AlteTor.Localization;
using AlteTor.Session;
using AlteTor.Stubs.GameServer;
using AlteTor.UpdateKit;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Online;

public sealed class RuleTests
{
    [Fact]
    public async Task A_stored_session_the_server_cannot_confirm_waits_until_the_player_goes_on_signed_out()
    {
        var server = GameServerApp.Start("http://127.0.0.1:0");
        // Stopping the server first means the refresh token in the vault can never be confirmed.
        server.Dispose();
        using var app = new OnlineApp(server, new MemoryTokenVault("a-stored-refresh-token"));
        // Not awaited yet: the start stays pending at the session-unavailable phase until the
        // player decides.
        var start = app.Entry.StartAsync();
        await app.Until(() => app.Online.Startup.Phase.Value == StartupPhase.SessionUnavailable);
        // While the start waits, the entry screen stays on boot.
        Assert.Equal(EntryScreen.Boot, app.Entry.Screen.Value);

        // Choosing to go on signed out lets the pending start finish on the sign-in screen.
        app.Online.Startup.ContinueSignedOut();
        await app.Run(start);
        Assert.Equal(EntryScreen.SignIn, app.Entry.Screen.Value);
    }

    [Fact]
    public async Task The_bootstrapper_hears_the_hello_and_its_report_reaches_the_update_level()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        var layout = new InstallLayout(app.Root);
        var files = new DiskInstallFiles();
        files.CreateFolder(layout.VersionFolder(OnlineApp.Version));
        // Release notes written into this version's install folder supply the summary the report
        // reads later.
        files.WriteFlushed(layout.Release(OnlineApp.Version), new ReleaseNotes(OnlineApp.Version, "Faster stage", DateTimeOffset.UtcNow).ToJson());

        // A fresh pipe name, so this listener and this link meet only each other.
        var hello = LocalPipe.NewHelloName();
        var updated = new BootstrapperLink(
            new GameArguments(app.Root, "production", "AlteTor", 1, Hello: hello, UpdatedFrom: "0.5.3", DriverFallback: "vulkan"), app.Log, null);
        using (var pipe = LocalPipe.Listen(hello))
        {
            // The listener reads while the link says hello; the message carries the version and
            // the second argument passed to SayHelloAsync.
            var heard = HelloPipe.ReadAsync(pipe, CancellationToken.None);
            var said = updated.SayHelloAsync(OnlineApp.Version, "opengl3");
            Assert.Equal(new Hello(OnlineApp.Version, "opengl3"), await heard);
            // Answering Accepted lets the pending hello finish.
            Assert.True(await HelloPipe.SendAsync(hello, HelloResponse.Accepted, TimeSpan.FromSeconds(10), CancellationToken.None));
            await said;
        }
        // The report combines the running version, the summary from the release notes written
        // above and the driver fallback from the arguments.
        Assert.Equal(new LaunchNews(OnlineApp.Version, "Faster stage", "vulkan"), updated.Report(app.Online.Updates, OnlineApp.Version));
        updated.SaveSettings("pt-BR", "ar-instance");
        // Settings saved through the link are read back from the install layout.
        Assert.Equal(new BootstrapSettings("pt-BR", "ar-instance"), BootstrapSettings.Load(layout, files));

        // A version that never started is the update level's to offer again.
        var rolledBack = new BootstrapperLink(new GameArguments(app.Root, "production", "AlteTor", 1, UpdateFailed: "0.6.0"), app.Log, null);
        Assert.Equal(LaunchNews.None, rolledBack.Report(app.Online.Updates, OnlineApp.Version));
        var overlay = UpdateNotice.Overlay(app.Online.Updates)!;
        Assert.Equal(L.Update.Overlay.Failed.StartFailed("0.6.0").Key, overlay.Status.Key);
        Assert.True(overlay.CanRetry && overlay.OffersDownloadPage && overlay.CanReport);
    }

    [Fact]
    public void The_centre_keeps_one_entry_per_repeat_key_and_reads_and_clears_by_category()
    {
        var centre = new NotificationCenter();
        var at = new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
        // The second Team notice below shares this repeat key, so it merges into this entry
        // instead of adding one.
        centre.Add(new Notification(NotificationCategory.Team, NoticeLevel.Info, L.Notifications.Resumed, at) { RepeatKey = "feedback:1" });
        centre.Add(new Notification(NotificationCategory.Server, NoticeLevel.Warning, L.Notifications.ConnectionBack, at));
        // Marking Team read before the repeat shows that a repeat makes the merged entry unread
        // again.
        centre.MarkAllRead(NotificationCategory.Team);
        centre.Add(new Notification(NotificationCategory.Team, NoticeLevel.Info, L.Notifications.Resumed, at.AddHours(1))
        {
            RepeatKey = "feedback:1", Address = PanelAddress.Create("feedback.mine"),
        });

        var repeated = centre.Entries[0];
        // Two entries, the merged one counted twice; unread is 2 because the Server entry was
        // never marked.
        Assert.Equal((2, 2, false, 2), (centre.Entries.Count, repeated.Count, repeated.Read, centre.Unread));
        // Opening returns the address carried by the repeat and marks that entry read, so unread
        // drops to 1.
        Assert.Equal("feedback.mine", centre.Open(repeated.Id)!.Type);
        Assert.Equal(1, centre.Unread);
        // Clearing Server leaves Team as the only category.
        centre.Clear(NotificationCategory.Server);
        Assert.Equal([NotificationCategory.Team], centre.Categories);
        // A day one before the reference day is titled yesterday.
        Assert.Equal("notifications.yesterday", NotificationCenter.DayTitle(new DateOnly(2025, 3, 9), new DateOnly(2025, 3, 10)).Key);
    }

    [Fact]
    public void Do_not_disturb_holds_back_all_but_errors_and_the_centre_files_by_category()
    {
        var settings = new ClientSettings { DoNotDisturb = true };
        var notices = new Notices(() => settings);
        var toasted = new List<Notification>();
        // Collecting every toasted notice shows which ones got past do-not-disturb.
        notices.Toasted += toasted.Add;
        var at = DateTimeOffset.UtcNow;

        notices.Post(new Notification(NotificationCategory.Server, NoticeLevel.Warning, L.Notifications.ConnectionBack, at));
        notices.Post(new Notification(NotificationCategory.Server, NoticeLevel.Error, L.Notifications.ConnectionBack, at));
        notices.Post(new Notification(NotificationCategory.Conditions, NoticeLevel.Info, L.Notifications.Resumed, at));
        // Of a warning, an error and an info, only the error is toasted.
        Assert.Equal([NoticeLevel.Error], toasted.Select(notice => notice.Level));
        // The Conditions notice does not reach the centre, and both Server notices share one
        // category there.
        Assert.Equal([NotificationCategory.Server], notices.Centre.Categories);
    }
}
