namespace AlteTor.Api.Admin;

/// <summary>
/// The office's reads and answer of the feedback intake.
/// </summary>
public interface IAdminFeedbackGateway
{
    /// <summary>
    /// One page of the queue.
    /// </summary>
    Task<TeamFeedbackPage> ListAsync(string? query, Guid? after, CancellationToken cancel);

    /// <summary>
    /// One item with everything about it, every status change and reply included.
    /// </summary>
    Task<TeamFeedbackView> GetAsync(Guid id, CancellationToken cancel);

    /// <summary>One of an item's pictures, for the page to show.</summary>
    Task<byte[]> GetImageAsync(Guid id, int position, CancellationToken cancel);

    /// <summary>
    /// Returns the item after the triage change, not the full view with every status change and
    /// reply that GetAsync gives.
    /// </summary>
    Task<TeamFeedback> TriageAsync(Guid id, TriageChange change, CancellationToken cancel);

    Task<TeamFeedback> ReplyAsync(Guid id, string text, CancellationToken cancel);

    /// <summary>
    /// With dryRun set, the same title and body are sent, but no issue is meant to be created.
    /// </summary>
    Task<IssueAnswer> RequestIssueAsync(Guid id, bool dryRun, string title, string body, CancellationToken cancel);

    Task<IReadOnlyList<ReplyTemplate>> ListTemplatesAsync(CancellationToken cancel);
    Task<ReplyTemplate> SaveTemplateAsync(ReplyTemplate template, CancellationToken cancel);
    Task DeleteTemplateAsync(Guid id, CancellationToken cancel);
}
