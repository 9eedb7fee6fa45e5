using AlteTor.Api.Feedback;
using AlteTor.Core;

namespace AlteTor.App.Feedback;

/// <summary>The player's own feedbacks: the load state, the rows read so far, whether more can be read, and any error.</summary>
public sealed record MineView(
    MineLoad Load,
    IReadOnlyList<FeedbackLine> Items,
    bool HasMore,
    bool LoadingMore,
    AppError? Error)
{
    /// <summary>Nothing read yet.</summary>
    public static MineView Idle { get; } = new(MineLoad.Idle, Array.Empty<FeedbackLine>(), false, false, null);

    /// <summary>Why the last older page did not load; the lines already shown stay.</summary>
    public AppError? LoadMoreError { get; init; }
}
