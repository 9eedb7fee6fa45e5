namespace AlteTor.Api.Feedback;

/// <summary>
/// The player's half of feedback: their own items, reached with their login.
/// </summary>
public interface IFeedbackGateway
{
    /// <summary>One submission as one request.</summary>
    Task<FeedbackDetail> SubmitAsync(FeedbackUpload upload, IProgress<double> progress, CancellationToken cancel);

    /// <summary>One page of the player's own items. Pass nothing for the first page.</summary>
    Task<FeedbackPage> ListMineAsync(Guid? after, CancellationToken cancel);

    /// <summary>One of them, with its whole history.</summary>
    Task<FeedbackDetail> GetAsync(Guid id, CancellationToken cancel);

    /// <summary>One of an item's pictures, for the player's own page to show.</summary>
    Task<byte[]> GetImageAsync(Guid id, int position, CancellationToken cancel);

    /// <summary>Answer what the operator asks back.</summary>
    Task<FeedbackDetail> CommentAsync(Guid id, string text, CancellationToken cancel);
}
