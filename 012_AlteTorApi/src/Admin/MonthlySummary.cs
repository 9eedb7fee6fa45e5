namespace AlteTor.Api.Admin;

/// <param name="TextEn">The English text; <c>null</c> while not yet written.</param>
/// <param name="TextPtBr">The Portuguese text; <c>null</c> while not yet written.</param>
/// <param name="PublishedAt">The moment it was first published; <c>null</c> while still a draft.</param>
public sealed record MonthlySummary(
    string Month,
    SummaryStatus Status,
    IReadOnlyList<SummaryItem> Items,
    SummaryCounts Counts,
    string? TextEn,
    string? TextPtBr,
    DateTimeOffset DraftedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? PublishedAt);
