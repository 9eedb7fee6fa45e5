/*
 * Runs the feedback service end to end against a game server on a free loopback port. xUnit builds
 * a new instance of the class for each test, so each test gets its own server, which Dispose
 * stops. The first test follows a report through its whole life: sending it with a screenshot and
 * a scrubbed snapshot, the outbox's progress, the list of the player's own reports, a comment
 * thread, and a status change made on the server that comes back as a notice. The other tests
 * check that an offline send is queued on disk and delivered once the connection returns, and that
 * two overlapping page loads do not list anything twice.
 */
using AlteTor.Api.Feedback;
using AlteTor.App.Feedback;
using AlteTor.Contracts.Api;
using AlteTor.Realtime;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.AppFeedback;

public sealed class FeedbackJobTests : IDisposable
{
    private readonly GameServerApp _server = GameServerApp.Start("http://127.0.0.1:0");

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Feedback_with_a_screenshot_and_facts_is_uploaded_with_progress_commented_on_and_follows_its_status()
    {
        using var app = new OnlineApp(_server);
        await app.SignUpAsync("ana@example.org");
        var service = app.Feedback;
        var progress = new List<double>();
        // The effect runs again whenever the outbox lines change and records the progress of each
        // line in the Sending state, so the last value recorded shows how the upload ended.
        using var watch = app.Reactor.Effect(() => progress.AddRange(
            service.Outbox.Lines.Value.Where(line => line.Status == OutboxStatus.Sending).Select(line => line.Progress)));

        await app.Run(service.StartAsync());
        // The scene's log line contains the player's email; the stored document is later checked
        // to hold [email] instead.
        await app.Run(service.Form.OpenAsync(FeedbackOrigin.None, new WindowScene("info [feedback] from ana@example.org")));
        service.Form.Edit(draft => draft with { Kind = FeedbackKind.Problem, Summary = "The mill stops", Description = "At dawn." });
        // Even when the payload is written as anonymous, a reply address typed into the draft
        // stays in it.
        Assert.Contains("ana.reply@example.org", FeedbackPayload.Write(service.Form.Draft.Value with { ReplyEmail = "ana.reply@example.org" }, service.Form.Snapshot.Value!, anonymous: true));
        var sent = await app.Run(service.SendAsync());

        Assert.Equal(SendOutcome.Sent, sent!.Outcome);
        // A completed upload reports progress 1.0, and a sent line leaves the outbox.
        Assert.Equal(1.0, progress[^1]);
        Assert.Empty(service.Outbox.Lines.Value);
        FeedbackItem item;
        lock (_server.State.Gate)
            item = Assert.Single(_server.State.Feedback);
        // The stored image holds exactly the PNG bytes the scene captured.
        Assert.Equal(WindowScene.Png, Assert.Single(item.Images).Data);
        Assert.Contains("\"hardware\"", item.Document);
        Assert.Contains("[email]", item.Document);
        Assert.DoesNotContain("ana@example.org", item.Document);

        // The backend's echo of this device's own send is not news.
        var id = sent.Feedback!.Id;
        // Updated answers false for the status and time this device's own send produced.
        Assert.False(service.Updated(id.ToString(), AlteTor.Contracts.Realtime.FeedbackStatus.New, sent.Feedback.UpdatedAt));
        await app.Run(service.Mine.OpenAsync());
        // The server's new status appears in the list as Received.
        Assert.Equal((id, FeedbackStatus.Received), Mine(service));
        using var thread = service.Thread(id);
        await app.Run(thread.LoadAsync());
        Assert.Equal(WindowScene.Png, await app.Run(thread.ImageAsync(0)));
        // The comment is trimmed before it reaches the timeline.
        Assert.True(await app.Run(thread.CommentAsync("  Still stuck.  ")));
        Assert.Equal((FeedbackEventKind.Comment, "Still stuck."), (thread.View.Value.Detail!.Timeline[^1].Kind, thread.View.Value.Detail.Timeline[^1].Text));

        // Once the backend has been heard after the comment, a change it makes is news to this device.
        await app.Until(() => app.Online.Realtime.Status.Value == RealtimeStatus.Connected);
        // A maintenance pause is an event the app visibly receives; waiting until its clock shows
        // the pause proves the connection is delivering before the status is changed.
        _server.State.Pause(UniversePauseReason.Maintenance);
        await app.Until(() => app.UniverseClock.IsPaused);
        lock (_server.State.Gate)
        {
            // The status is changed directly in the server's state, under its lock; "in_analysis"
            // comes back to the app as InAnalysis.
            item.Status = "in_analysis";
            item.UpdatedAt = DateTimeOffset.UtcNow;
        }

        var key = $"feedback:{id}";
        await app.Until(() => app.Notices.Centre.Entries.Any(entry => entry.Notification.RepeatKey == key));
        // The notice's repeat key is feedback:{id}, and a count of 1 means the change was
        // announced once.
        Assert.Equal(1, app.Notices.Centre.Entries.Single(entry => entry.Notification.RepeatKey == key).Count);
        Assert.Equal(FeedbackStatus.InAnalysis, Mine(service).Status);
    }

    [Fact]
    public async Task Offline_feedback_waits_on_disk_and_is_sent_when_the_connection_returns()
    {
        using var app = new OnlineApp(_server);
        await app.SignUpAsync("ben@example.org");
        var notices = new List<FeedbackNoticeKind>();
        app.Feedback.Notice += notice => notices.Add(notice.Kind);
        await app.Run(app.Feedback.StartAsync());
        await app.Run(app.Feedback.Form.OpenAsync(FeedbackOrigin.None, new WindowScene("info [shell] opened")));

        // An empty message is not sent.
        Assert.Null(await app.Run(app.Feedback.SendAsync()));

        // The connection goes with the network.
        app.Online.Realtime.Stop();
        // The realtime connection is stopped before the network goes down, as it would be when the
        // network drops.
        app.Network.Down = true;
        app.Feedback.Form.Edit(draft => draft with { Kind = FeedbackKind.Suggestion, Summary = "Night mode", Description = "Please." });
        Assert.Equal(SendOutcome.Queued, (await app.Run(app.Feedback.SendAsync()))!.Outcome);
        Assert.Equal(OutboxStatus.Waiting, Assert.Single(app.Feedback.Outbox.Lines.Value).Status);
        // Flushing within five seconds writes the queue to disk, so a fresh store over the same
        // root can read the queued report back.
        app.Feedback.Flush(TimeSpan.FromSeconds(5));
        Assert.Equal("Night mode", Assert.Single(new FileFeedbackStore(app.Root, TimeProvider.System).LoadQueue()).Summary);

        app.Network.Down = false;
        // Restarting realtime is what lets the waiting report go out; the test waits for the
        // outbox to empty.
        app.Online.Realtime.Start();
        await app.Until(() => app.Feedback.Outbox.Lines.Value.Count == 0);
        lock (_server.State.Gate)
            Assert.Equal("Night mode", Assert.Single(_server.State.Feedback).Summary);
        // The notices are exactly Queued, then Sent, with nothing in between.
        Assert.Equal([FeedbackNoticeKind.Queued, FeedbackNoticeKind.Sent], notices);
        app.Feedback.Flush(TimeSpan.FromSeconds(5));
        Assert.Empty(new FileFeedbackStore(app.Root, TimeProvider.System).LoadQueue());
    }

    [Fact]
    public async Task Older_feedback_asked_for_twice_before_it_comes_is_listed_once()
    {
        using var app = new OnlineApp(_server);
        await app.SignUpAsync("cai@example.org");
        var account = Guid.Parse(app.Online.Session.Account.Value!.Id);
        lock (_server.State.Gate)
            for (var i = 0; i < 25; i++)
                _server.State.Feedback.Add(new FeedbackItem { AccountId = account, Summary = $"Report {i}", Description = "", Document = "{}", CreatedAt = DateTimeOffset.UtcNow });
        await app.Run(app.Feedback.Mine.OpenAsync());

        // Both load-more calls start before either finishes, yet each report must appear once, so
        // the count is exactly 25.
        await app.Run(Task.WhenAll(app.Feedback.Mine.LoadMoreAsync(), app.Feedback.Mine.LoadMoreAsync()));
        Assert.Equal(25, app.Feedback.Mine.View.Value.Items.Count);
    }

    private static (Guid Id, FeedbackStatus? Status) Mine(FeedbackService service)
    {
        // Mine also asserts that exactly one report is listed.
        var line = Assert.Single(service.Mine.View.Value.Items);
        return (line.Id, line.Status);
    }
}
