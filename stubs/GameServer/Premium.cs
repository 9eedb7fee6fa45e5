// A stand-in for the game's backend: premium standing. It takes no payment, so every account is on the
// free plan unless a test grants it days through GameState.GrantPremium; no route grants any.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>Premium days granted, by account.</summary>
    public Dictionary<Guid, List<PremiumGrantDto>> PremiumGrants { get; } = [];

    /// <summary>Grants an account premium days from now; only a test calls this.</summary>
    public void GrantPremium(Guid accountId, int days)
    {
        lock (Gate) AddGrant(accountId, days, PremiumGrantSource.Staff);
    }

    /// <summary>Adds premium days to an account, starting when the days it holds already end.</summary>
    internal PremiumGrantDto AddGrant(Guid accountId, int days, PremiumGrantSource source, int? amount = null, string? currency = null)
    {
        var grants = PremiumGrants.TryGetValue(accountId, out var held) ? held : PremiumGrants[accountId] = [];
        var starts = grants.Select(grant => grant.EndsAt).Where(end => end > Now).DefaultIfEmpty(Now).Max();
        var grant = new PremiumGrantDto
        {
            Id = Guid.NewGuid(), Source = source, Days = days, StartsAt = starts, EndsAt = starts.AddDays(days),
            Status = PremiumGrantStatus.Active, CreatedAt = Now, Amount = amount, Currency = currency,
        };
        grants.Add(grant);
        return grant;
    }

    /// <summary>When the account's premium ends; null while it is on the free plan.</summary>
    internal DateTimeOffset? PremiumEndsAt(Guid accountId)
    {
        var grants = PremiumGrants.GetValueOrDefault(accountId) ?? [];
        // Grants follow one another, so a grant holding now runs on to the last one's end.
        return grants.Any(grant => grant.StartsAt <= Now && grant.EndsAt > Now) ? grants.Max(grant => grant.EndsAt) : null;
    }

    internal PremiumDto Premium(Guid accountId)
    {
        var endsAt = PremiumEndsAt(accountId);
        return new PremiumDto
        {
            Plan = endsAt is null ? PremiumPlan.Free : PremiumPlan.Premium,
            EndsAt = endsAt,
            Offer = new PremiumOfferDto
            {
                Region = PremiumPriceRegion.Brazil,
                Prices =
                [
                    new() { Days = 30, Currency = "BRL", Method = PremiumPaymentMethod.Pix, Amount = 1990 },
                    new() { Days = 90, Currency = "BRL", Method = PremiumPaymentMethod.Pix, Amount = 4990 },
                ],
            },
            Limits =
            [
                new() { Limited = PlanLimited.ProductiveBuildings, Free = 3, Premium = 12 },
                new() { Limited = PlanLimited.Bases, Free = 1, Premium = 3 },
                new() { Limited = PlanLimited.OpenOrders, Free = 5, Premium = 50 },
                new() { Limited = PlanLimited.OpenContracts, Free = 2, Premium = 20 },
            ],
            Grants = [.. PremiumGrants.GetValueOrDefault(accountId) ?? []],
            PaymentsAvailable = false,
            RefundsKnown = true,
        };
    }
}

public sealed partial class GameServerApp
{
    private static void MapPremium(WebApplication app, GameState state)
    {
        app.MapGet("/v1/premium", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (owner, _, refusal) = state.Caller(http);
                return refusal ?? Json(state.Premium(owner!.Id));
            }
        });

        // The link leads to the site's purchase page, which this stand-in does not serve.
        app.MapPost("/v1/premium/site-link", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.Caller(http);
                return refusal ?? Json(new PremiumSiteLinkDto
                {
                    Url = new Uri($"{http.Request.Scheme}://{http.Request.Host}/premium?link={GameState.Token(16)}"),
                });
            }
        });
    }
}
