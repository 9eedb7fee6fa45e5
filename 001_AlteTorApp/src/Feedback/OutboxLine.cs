using AlteTor.Api.Feedback;

namespace AlteTor.App.Feedback;

/// <summary>One feedback as the outbox page shows it.</summary>
public sealed record OutboxLine(
    Guid Id,
    FeedbackKind? Kind,
    string Summary,
    DateTimeOffset CreatedAt,
    OutboxStatus Status,
    double Progress,
    DateTimeOffset? Until);
