using AlteTor.Api.Feedback;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class FeedbackGatewayTests
{
    // A 2x3 PNG's signature and header chunk.
    private static readonly byte[] Png =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3, 8, 6, 0, 0, 0];

    [Fact]
    public async Task A_submission_uploads_with_progress_and_reads_back_with_its_picture_and_comment()
    {
        using var online = new OnlineStack();
        await online.SignedUpAsync("jo@example.org");
        var feedback = new HttpFeedbackGateway(online.Api, online.Caller);
        var progress = new List<double>();

        var sent = await feedback.SubmitAsync(
            new FeedbackUpload("""{"type":"problem","summary":"Stuck","description":"The mill stops."}""", [new FeedbackImageUpload(Png, FeedbackImageFormat.Png)], false),
            new SyncProgress(progress.Add), CancellationToken.None);
        Assert.Equal(1.0, progress[^1]);
        Assert.Equal((FeedbackKind.Problem, FeedbackStatus.Received), (sent.Kind, sent.Status));
        Assert.Equal((2, 3), (sent.Images.Single().Width, sent.Images.Single().Height));

        Assert.Equal(sent.Id, (await feedback.ListMineAsync(null, CancellationToken.None)).Items.Single().Id);
        Assert.Equal(Png, await feedback.GetImageAsync(sent.Id, 0, CancellationToken.None));
        var commented = await feedback.CommentAsync(sent.Id, "Still stuck.", CancellationToken.None);
        Assert.Equal(FeedbackEventKind.Comment, commented.Timeline[^1].Kind);
        Assert.Equal(commented.Timeline.Count, (await feedback.GetAsync(sent.Id, CancellationToken.None)).Timeline.Count);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
