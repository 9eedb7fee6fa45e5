namespace AlteTor.Api.Admin;

/// <summary>
/// The office's writes of the public transparency summary. Publishing is the one irreversible
/// act of the lot.
/// </summary>
public interface IAdminTransparencyGateway
{
    /// <summary>
    /// Each entry carries its SummaryStatus, and only a published one has PublishedAt set, which
    /// cannot be undone.
    /// </summary>
    Task<IReadOnlyList<MonthlySummary>> MonthsAsync(CancellationToken cancel);

    /// <summary>Saves both languages.</summary>
    Task<MonthlySummary> TextAsync(string month, string? en, string? ptBr, CancellationToken cancel);

    /// <summary>
    /// Permanent: there is no unpublish or withdraw of any kind.
    /// </summary>
    Task<MonthlySummary> PublishAsync(string month, AdminReason reason, CancellationToken cancel);
}
