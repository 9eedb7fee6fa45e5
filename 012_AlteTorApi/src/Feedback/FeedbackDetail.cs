namespace AlteTor.Api.Feedback;

/// <summary>One of the player's own feedback items with its whole history.</summary>
public sealed record FeedbackDetail(
    Guid Id,
    FeedbackKind? Kind,
    string Summary,
    string Description,
    FeedbackStatus? Status,
    string? StatusNote,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<FeedbackImageInfo> Images,
    IReadOnlyList<FeedbackEvent> Timeline);
