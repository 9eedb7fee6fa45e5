/*
 * Tests the rules the feedback outbox and the file store follow. When the server refuses a payload
 * with a validation error, the item leaves the queue and a Refused notice carries the error code.
 * When the server answers 429, the item stays in the queue as RateLimited with a retry time. The
 * file store saves a full draft together with its snapshot and capture; a new store over the same
 * folder reads them back, and after a delete it reads nothing.
 */
using AlteTor.Api.Feedback;
using AlteTor.App;
using AlteTor.App.Feedback;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.AppFeedback;

public sealed class FeedbackRuleTests
{
    [Fact]
    public async Task A_refused_feedback_leaves_the_queue_and_a_rate_limited_one_waits_for_the_limit_to_end()
    {
        using var server = GameServerApp.Start("http://127.0.0.1:0");
        using var app = new OnlineApp(server);
        await app.SignUpAsync("dan@example.org");
        var service = app.Feedback;
        var notices = new List<FeedbackNotice>();
        service.Notice += notices.Add;
        await app.Run(service.StartAsync());

        // A payload that is not a JSON document is refused by the server with VALIDATION_FAILED.
        var refused = await app.Run(service.Outbox.SendAsync(Queued(app, "not a document")));
        Assert.Equal((SendOutcome.Refused, "VALIDATION_FAILED"), (refused.Outcome, refused.Error!.Code));
        Assert.Equal([new FeedbackNotice(FeedbackNoticeKind.Refused, ErrorCode: "VALIDATION_FAILED")], notices);
        Assert.Empty(service.Outbox.Lines.Value);

        // From here on the network answers 429 to requests.
        app.Network.Answer = 429;
        var asked = DateTimeOffset.UtcNow;
        var limited = await app.Run(service.Outbox.SendAsync(Queued(app, "{}")));
        Assert.Equal(SendOutcome.RateLimited, limited.Outcome);
        // RetryAt must fall between the send time plus DefaultRateLimitWait and the current time
        // plus the same wait.
        Assert.InRange(limited.RetryAt!.Value, asked + FeedbackOutbox.DefaultRateLimitWait, DateTimeOffset.UtcNow + FeedbackOutbox.DefaultRateLimitWait);
        Assert.Equal(OutboxStatus.RateLimited, Assert.Single(service.Outbox.Lines.Value).Status);
    }

    [Fact]
    public void A_draft_on_disk_comes_back_whole_at_the_next_start_and_a_deleted_one_stays_deleted()
    {
        // The temporary folder is removed in the finally block, whatever the outcome.
        var folder = Directory.CreateTempSubdirectory("altetor-draft-").FullName;
        try
        {
            var shot = new FeedbackShot(Guid.NewGuid(), new PixelSize(40, 30), new ShotEdits(new PixelRect(1, 2, 30, 20), [new PixelRect(3, 4, 5, 6)]));
            var snapshot = FeedbackSnapshot.Take(WindowScene.Facts(),
                new FeedbackPlace([], [], null, ClocksPlace.Of(7, true, null, DateTimeOffset.UtcNow), []), [], []);
            var store = new FileFeedbackStore(folder, TimeProvider.System);
            // Saving an empty draft first and then a full one checks that the second save replaces
            // the first.
            store.SaveDraft(new SavedDraft(FeedbackDraft.Empty, null));
            store.SaveDraft(new SavedDraft(
                new FeedbackDraft(FeedbackKind.Balance, "Steel is cheap", "At every port.", "", [shot], FeedbackOrigin.ForError("NET_42")), snapshot));
            store.SaveCapture(shot.Id, WindowScene.Png);

            // A new store over the same folder acts as the next start of the app.
            var next = new FileFeedbackStore(folder, TimeProvider.System);
            var saved = next.LoadDraft()!;
            Assert.Equal((FeedbackKind.Balance, "Steel is cheap", FeedbackOrigin.ForError("NET_42"), shot),
                (saved.Draft.Kind, saved.Draft.Summary, saved.Draft.Origin, Assert.Single(saved.Draft.Shots)));
            Assert.Equal(snapshot.Json, saved.Snapshot!.Json);
            Assert.Equal(WindowScene.Png, next.LoadCapture(shot.Id));

            next.DeleteDraft();
            // A third store confirms that the deletion reached the disk and is not just held in
            // memory.
            Assert.Null(new FileFeedbackStore(folder, TimeProvider.System).LoadDraft());
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Queued builds an item with the signed-in account's id, without going through the form.
    /// </summary>
    private static QueuedFeedback Queued(OnlineApp app, string payload) =>
        new(Guid.NewGuid(), DateTimeOffset.UtcNow, FeedbackKind.Other, "A line", payload, [], false, app.Online.Session.Account.Value!.Id);
}
