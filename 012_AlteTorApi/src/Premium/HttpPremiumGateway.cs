/*
 * Reads a user's Premium state and a premium-site link through an authenticated API client, then
 * turns the wire DTO into the API's own records. Both requests go through ApiCaller.CallAsync.
 * Each passes CallAsync a delegate that takes a token and calls the client, along with the outer
 * cancellation token, so every request follows the same call path.
 */
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Premium;

public sealed class HttpPremiumGateway : IPremiumGateway
{
    private readonly PremiumClient _client;
    private readonly ApiCaller _caller;

    public HttpPremiumGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        // One client is built here and shared by both requests. It is created from the pipeline's
        // Authenticated member.
        _client = new PremiumClient(pipeline.Authenticated)
        {
            ReadResponseAsString = true
        };
        _caller = caller;
    }

    public async Task<PremiumStatus> GetAsync(CancellationToken cancel)
        => ToStatus(
            await _caller.CallAsync(token => _client.GetPremiumAsync(token), cancel)
                .ConfigureAwait(false));

    /// <summary>
    /// Only the Url of the link response is returned; the rest of the response is dropped.
    /// </summary>
    public async Task<Uri> SiteLinkAsync(CancellationToken cancel)
        => (await _caller.CallAsync(token => _client.CreatePremiumSiteLinkAsync(token), cancel)
            .ConfigureAwait(false)).Url;

    /// <summary>
    /// Static, so the mapping works without a gateway instance. Copies each field across, builds
    /// new lists for prices, limits and grants, and keeps a missing renewal or refund as null.
    /// </summary>
    public static PremiumStatus ToStatus(PremiumDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new(
            dto.Plan,
            dto.EndsAt,
            dto.FrozenAt,
            dto.Renewal is { } renewal
                ? new(renewal.Renews, renewal.NextChargeAt, renewal.Days)
                : null,
            dto.Offer.Region,
            [.. dto.Offer.Prices.Select(price => new PremiumPrice(
                price.Days,
                price.Currency,
                price.Method,
                price.Amount))],
            [.. dto.Limits.Select(limit => new PlanLimit(
                limit.Limited,
                limit.Free,
                limit.Premium,
                limit.Used))],
            [.. dto.Grants.Select(grant => new PremiumGrantLine(
                grant.Id,
                grant.Source,
                grant.Days,
                grant.StartsAt,
                grant.EndsAt,
                grant.Status,
                grant.CreatedAt,
                grant.Amount,
                grant.Currency,
                grant.Refund is { } refund
                    ? new GrantRefund(refund.ChargeId, refund.RefundableUntil, refund.InReview)
                    : null))],
            dto.PaymentsAvailable,
            dto.RefundsKnown);
    }
}
