namespace AlteTor.Api.Admin;

/// <summary>A Stripe event as recorded by the handler: when it was created and processed, the
/// last error and the number of attempts.</summary>
public sealed record StripeEventRecord(
    string EventId,
    string Type,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ProcessedAt,
    string? Error,
    int Attempts);
