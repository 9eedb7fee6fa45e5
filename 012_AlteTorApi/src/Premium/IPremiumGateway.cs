namespace AlteTor.Api.Premium;

/// <summary>
/// The premium reading the client shows and the link it opens.
/// </summary>
public interface IPremiumGateway
{
    /// <summary>
    /// This is only the reading; the purchase link is a separate call, taken fresh each time.
    /// </summary>
    Task<PremiumStatus> GetAsync(CancellationToken cancel);

    /// <summary>
    /// The link for the site's purchase page, taken fresh on every purchase click rather than
    /// fetched once and held.
    /// </summary>
    Task<Uri> SiteLinkAsync(CancellationToken cancel);
}
