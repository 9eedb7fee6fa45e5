using AlteTor.Api.Feedback;
using AlteTor.App.Feedback;
using AlteTor.Contracts.Api;
using AlteTor.Realtime;
using AlteTor.Stubs.GameServer;

namespace AlteTor.Tests.AppFeedback;

public sealed class FeedbackJobTests
{
    [Fact]
    public async Task Feedback_with_a_screenshot_and_facts_is_uploaded_with_progress_listed_as_mine_and_follows_its_status()
    {
        using var stack = new FeedbackStack();
        await stack.SignUpAsync("ana@example.org");
        using var service = stack.Service(new MemoryFeedbackStore());
        var channel = new Channel(stack, service);
        var connection = new RealtimeConnector(new SocketIoClient(new ClientWebSocketTransport(), stack.Main, TimeProvider.System),
            stack.Main, TimeProvider.System, stack.Log, () => 0.0)
            .Connect(new RealtimeConnectOptions(stack.Server.Url, "1.0.0", channel, channel));
        var progress = new List<double>();
        using var watch = stack.Reactor.Effect(() => progress.AddRange(
            service.Outbox.Lines.Value.Where(line => line.Status == OutboxStatus.Sending).Select(line => line.Progress)));

        await stack.Run(service.StartAsync());
        await stack.Run(service.Form.OpenAsync(FeedbackOrigin.None, FeedbackStack.Scene("info [feedback] from ana@example.org")));
        service.Form.Edit(draft => draft with { Kind = FeedbackKind.Problem, Summary = "The mill stops", Description = "At dawn." });
        Assert.Contains("ana.reply@example.org", FeedbackPayload.Write(service.Form.Draft.Value with { ReplyEmail = "ana.reply@example.org" }, service.Form.Snapshot.Value!, anonymous: true));
        var sent = await stack.Run(service.SendAsync());

        Assert.Equal(SendOutcome.Sent, sent!.Outcome);
        Assert.Equal(1.0, progress[^1]);
        Assert.Empty(service.Outbox.Lines.Value);
        FeedbackItem item;
        lock (stack.Server.State.Gate)
            item = Assert.Single(stack.Server.State.Feedback);
        Assert.Equal(FeedbackStack.Png, Assert.Single(item.Images).Data);
        Assert.Contains("\"hardware\"", item.Document);
        Assert.Contains("[email]", item.Document);
        Assert.DoesNotContain("ana@example.org", item.Document);

        // The backend's echo of this device's own send is not news.
        Assert.False(service.Updated(sent.Feedback!.Id.ToString(), AlteTor.Contracts.Realtime.FeedbackStatus.New, sent.Feedback.UpdatedAt));

        await stack.Run(service.Mine.OpenAsync());
        Assert.Equal((sent.Feedback.Id, FeedbackStatus.Received), Mine(service));

        // Once the backend has been heard after the send, a change it makes is news to this device.
        await stack.Pump(() => channel.Status == RealtimeStatus.Connected);
        stack.Server.State.Pause(UniversePauseReason.Maintenance);
        await stack.Pump(() => channel.Paused);
        lock (stack.Server.State.Gate)
        {
            item.Status = "in_analysis";
            item.UpdatedAt = DateTimeOffset.UtcNow;
        }

        await stack.Pump(() => Mine(service).Status == FeedbackStatus.InAnalysis);
        Assert.Equal([true], channel.News);
        connection.Close();
    }

    [Fact]
    public async Task Offline_feedback_waits_on_disk_and_is_sent_when_the_connection_returns()
    {
        using var stack = new FeedbackStack();
        await stack.SignUpAsync("ben@example.org");
        var notices = new List<FeedbackNoticeKind>();
        using (var service = stack.Service(new FileFeedbackStore(stack.Folder, TimeProvider.System)))
        {
            service.Notice += notice => notices.Add(notice.Kind);
            await stack.Run(service.StartAsync());
            await stack.Run(service.Form.OpenAsync(FeedbackOrigin.None, FeedbackStack.Scene("info [shell] opened")));

            // An empty message is not sent.
            Assert.Null(await stack.Run(service.SendAsync()));

            stack.Network.Down = true;
            service.Form.Edit(draft => draft with { Kind = FeedbackKind.Suggestion, Summary = "Night mode", Description = "Please." });
            Assert.Equal(SendOutcome.Queued, (await stack.Run(service.SendAsync()))!.Outcome);
            Assert.Equal(OutboxStatus.Waiting, Assert.Single(service.Outbox.Lines.Value).Status);
            service.Flush(TimeSpan.FromSeconds(5));
        }

        // The next start reads it back from the disk, and the connection coming back sends it.
        using var next = stack.Service(new FileFeedbackStore(stack.Folder, TimeProvider.System));
        await stack.Run(next.StartAsync());
        await stack.Pump(() => next.Outbox.Lines.Value is [{ Status: OutboxStatus.Waiting }]);
        Assert.Equal("Night mode", next.Outbox.Lines.Value[0].Summary);
        stack.Network.Down = false;
        stack.Connection.Value = RealtimeStatus.Connected;
        await stack.Pump(() => next.Outbox.Lines.Value.Count == 0);

        lock (stack.Server.State.Gate)
            Assert.Equal("Night mode", Assert.Single(stack.Server.State.Feedback).Summary);
        Assert.Equal([FeedbackNoticeKind.Queued], notices);
        next.Flush(TimeSpan.FromSeconds(5));
        Assert.Empty(new FileFeedbackStore(stack.Folder, TimeProvider.System).LoadQueue());
    }

    private static (Guid Id, FeedbackStatus? Status) Mine(FeedbackService service)
    {
        var line = Assert.Single(service.Mine.View.Value.Items);
        return (line.Id, line.Status);
    }

    /// <summary>
    /// What the host's realtime channel does for feedback: the connection's status is the one the service follows,
    /// and a feedback.updated event is handed to the service as GameFeedback hands it. The universe pausing is
    /// heard too, as a sign that the backend has looked at its state since the send.
    /// </summary>
    private sealed class Channel(FeedbackStack stack, FeedbackService service) : IRealtimeHandlers, IRealtimeAccessTokens
    {
        public RealtimeStatus Status { get; private set; }
        public bool Paused { get; private set; }
        public List<bool> News { get; } = [];

        public Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
            Task.FromResult(stack.Tokens.Access!);

        public void OnStatus(RealtimeStatus status) => stack.Connection.Value = Status = status;

        public void OnConnected(bool reconnected) { }

        public void OnEvent(ServerEvent serverEvent)
        {
            if (serverEvent is ServerEvent.FeedbackUpdated updated)
                News.Add(service.Updated(updated.Payload.Id, updated.Payload.Status, updated.Payload.UpdatedAt));
            Paused |= serverEvent is ServerEvent.UniverseClock { Payload.Paused: true };
        }

        public void OnRefused(RealtimeOutcome.Refused refusal) { }

        public void OnStopped() { }
    }
}
