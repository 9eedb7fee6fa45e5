namespace AlteTor.Api.Transparency;

/// <summary>
/// The public, loginless read of the transparency summary.
/// </summary>
public interface IPublicTransparencyGateway
{
    /// <summary>
    /// The newest published month; <c>null</c> when nothing has been published yet.
    /// </summary>
    Task<PublishedSummary?> LatestAsync(CancellationToken cancel);

    /// <summary>
    /// One published month; <c>null</c> when there is none.
    /// </summary>
    Task<PublishedSummary?> MonthAsync(string month, CancellationToken cancel);
}
