/*
 * Reads the account's premium standing and asks for a link to the purchase page, both through one
 * Wire over the given HttpClient. CreatePremiumSiteLinkAsync posts with no body and answers only a
 * URL. The standing answer gathers the plan, its end and freeze times, renewal, the regional price
 * offer, the limits per plan and the list of grants with any refund details.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The account's premium standing and the link to the site's purchase page, under <c>/v1/premium</c>.</summary>
public sealed class PremiumClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<PremiumDto> GetPremiumAsync(CancellationToken cancel) =>
        _wire.SendAsync<PremiumDto>(HttpMethod.Get, "/v1/premium", null, cancel);

    public Task<PremiumSiteLinkDto> CreatePremiumSiteLinkAsync(CancellationToken cancel) =>
        _wire.SendAsync<PremiumSiteLinkDto>(HttpMethod.Post, "/v1/premium/site-link", null, cancel);
}

public enum PremiumPlan { Free, Premium }

public enum PremiumPriceRegion { Brazil, International }

public enum PremiumPaymentMethod { Pix, Card }

/// <summary>What a plan limits.</summary>
public enum PlanLimited
{
    ProductiveBuildings,
    Bases,
    OpenOrders,
    OpenContracts,
}

public enum PremiumGrantSource { PixCharge, CardCharge, Staff }

public enum PremiumGrantStatus { Scheduled, Active, Used, Refunded, Revoked }

/// <summary>
/// EndsAt, FrozenAt and Renewal are nullable and stay null when omitted; Offer, Limits and Grants
/// start non-null.
/// </summary>
public sealed class PremiumDto
{
    public PremiumPlan Plan { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public DateTimeOffset? FrozenAt { get; set; }
    public PremiumRenewalDto? Renewal { get; set; }
    public PremiumOfferDto Offer { get; set; } = new();
    public ICollection<PlanLimitDto> Limits { get; set; } = [];
    public ICollection<PremiumGrantDto> Grants { get; set; } = [];
    public bool PaymentsAvailable { get; set; }
    public bool RefundsKnown { get; set; }
}

public sealed class PremiumRenewalDto
{
    public bool Renews { get; set; }
    public DateTimeOffset? NextChargeAt { get; set; }
    public int Days { get; set; }
}

public sealed class PremiumOfferDto
{
    public PremiumPriceRegion Region { get; set; }
    public ICollection<PremiumPriceDto> Prices { get; set; } = [];
}

public sealed class PremiumPriceDto
{
    public int Days { get; set; }
    public string Currency { get; set; } = "";
    public PremiumPaymentMethod Method { get; set; }
    public int Amount { get; set; }
}

/// <summary>
/// Free, Premium and Used are nullable ints, so a limit may give a value for one plan and none for
/// another; check each before comparing them.
/// </summary>
public sealed class PlanLimitDto
{
    public PlanLimited Limited { get; set; }
    public int? Free { get; set; }
    public int? Premium { get; set; }
    public int? Used { get; set; }
}

/// <summary>
/// Amount, Currency and Refund are nullable and stay null when the answer omits them.
/// </summary>
public sealed class PremiumGrantDto
{
    public Guid Id { get; set; }
    public PremiumGrantSource Source { get; set; }
    public int Days { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public PremiumGrantStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public int? Amount { get; set; }
    public string? Currency { get; set; }
    public GrantRefundDto? Refund { get; set; }
}

public sealed class GrantRefundDto
{
    public string ChargeId { get; set; } = "";
    public DateTimeOffset RefundableUntil { get; set; }
    public bool InReview { get; set; }
}

/// <summary>
/// null! only quiets the nullable warning: an answer without a url field leaves Url null despite
/// its non-null type.
/// </summary>
public sealed class PremiumSiteLinkDto
{
    public Uri Url { get; set; } = null!;
}
