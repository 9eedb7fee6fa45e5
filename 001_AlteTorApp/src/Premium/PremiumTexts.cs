using System;
using AlteTor.Api.Premium;
using AlteTor.Contracts.Api;
using AlteTor.Localization;

namespace AlteTor.App.Premium;

/// <summary>
/// The texts of the two clients' premium surfaces. The catalog is in <see cref="L.Premium"/>; this
/// names the values each client also needs but has nowhere of its own for: the state the two start
/// screens read off <see cref="PremiumStatus"/>, the limit names, the price line and the renewal
/// line built from the <see cref="PremiumOffer"/> the clients already fetch, and the purchases lines
/// the history page shows. The overview badge is in its sibling <see cref="PremiumBadge"/>.
/// </summary>
public static class PremiumTexts
{
    /// <summary>What the narrow badge names: <c>Free</c>, or <c>Premium until …</c>.</summary>
    public static Msg Badge(PremiumBadge badge)
    {
        ArgumentNullException.ThrowIfNull(badge);
        // Premium shows its end date only when one is set; a Premium plan with no EndsAt falls
        // back to the Free badge.
        return badge is { Plan: PremiumPlan.Premium, EndsAt: { } ends }
            ? L.Premium.Badge.Until(ends)
            : L.Premium.Badge.Free;
    }

    /// <summary>What the plan page says of the user's current condition.</summary>
    public static Msg Plan(PremiumStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Premium without an end date is treated like any other plan, so a frozen date is checked
        // next and Free is the last resort.
        return status.Plan == PremiumPlan.Premium && status.EndsAt is { } ends
            ? L.Premium.Plan.Premium(ends)
            : status.FrozenAt is { } frozen ? L.Premium.Plan.Frozen(frozen) : L.Premium.Plan.Free;
    }

    /// <summary>The name of one of the caps a free account is held within.</summary>
    public static Msg Limited(PlanLimited limited) => limited switch
    {
        PlanLimited.ProductiveBuildings => L.Premium.Limited.ProductiveBuildings,
        PlanLimited.Bases => L.Premium.Limited.Bases,
        PlanLimited.OpenOrders => L.Premium.Limited.OpenOrders,
        PlanLimited.OpenContracts => L.Premium.Limited.OpenContracts,
        _ => L.Premium.Limited.Stations,
    };

    /// <summary>
    /// What the plan comparison says a free account is allowed of one entitlement.
    /// <c>null</c> reads as "no limit"; zero reads as "Premium only"; any other number is shown.
    /// </summary>
    public static Msg Cap(int? cap) =>
        cap is null
            ? L.Premium.Compare.NoCap
            : cap == 0 ? L.Premium.Compare.PremiumOnly : L.Premium.Compare.Cap(cap.Value);

    /// <summary>The price of an amount in its currency: <c>R$ 29,90</c>. An unnamed currency keeps its
    /// letters before the number instead of a made-up symbol.</summary>
    public static string Money(NumberFormat numbers, int amount, string currency)
    {
        ArgumentNullException.ThrowIfNull(numbers);
        ArgumentNullException.ThrowIfNull(currency);
        // Case is ignored, so "brl" gets R$; an unknown code is shown upper-cased, e.g. "eur"
        // becomes "EUR".
        string symbol = currency.ToUpperInvariant() switch
        {
            "BRL" => "R$",
            "USD" => "US$",
            { } other => other,
        };
        // Amounts are in cents, and 100.0 keeps the cents: 2990 gives 29.90, printed as "R$ 29,90"
        // in a comma-decimal format. The no-break space keeps symbol and number on one line.
        return symbol + "\u00a0" + numbers.Fixed(amount / 100.0, 2);
    }

    /// <summary>The offer line: days, then the price and how it is paid.</summary>
    public static Msg Price(NumberFormat numbers, PremiumPrice price)
    {
        ArgumentNullException.ThrowIfNull(price);
        // Money checks numbers for null, so it is not checked here.
        string money = Money(numbers, price.Amount, price.Currency);
        return price.Method == PremiumPaymentMethod.Pix
            ? L.Premium.Offer.Pix(price.Days, money)
            : L.Premium.Offer.Card(price.Days, money);
    }

    /// <summary>The renewal line: the term and whether it renews, and when it does. A user who has not
    /// opted in still says so.</summary>
    public static Msg Renewal(PremiumRenewal? renewal) =>
        renewal is null
            ? L.Premium.Renewal.None
            : renewal.Renews && renewal.NextChargeAt is { } next
                ? L.Premium.Renewal.On(renewal.Days, next)
                : L.Premium.Renewal.Off;

    /// <summary>One purchases line. A grant without an amount and currency is a manual or
    /// migrated grant — the days and date still say what it was.</summary>
    public static Msg Purchase(NumberFormat numbers, PremiumGrantLine grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        return grant is { Amount: { } amount, Currency: { } currency }
            ? L.Premium.Purchases.Paid(grant.Days, Money(numbers, amount, currency), grant.CreatedAt)
            : L.Premium.Purchases.Manual(grant.Days, grant.CreatedAt);
    }

    /// <summary>The refund line for a purchase, when there is one: a refunded purchase names the amount
    /// paid back by Pix or by card, a revoked one says so, one under review says so, and one still
    /// inside its refund window names the time left. Anything else says nothing.</summary>
    public static Msg? RefundState(Localizer localizer, PremiumGrantLine grant, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(grant);
        if (grant.Status == PremiumGrantStatus.Refunded)
        {
            // A refund with no amount or currency still gets its line, with an empty amount.
            string money = grant is { Amount: { } amount, Currency: { } currency }
                ? Money(localizer.Language.Numbers, amount, currency) : "";
            // Every source other than a Pix charge gets the card wording.
            return grant.Source == PremiumGrantSource.PixCharge
                ? L.Premium.Purchases.RefundedPix(money) : L.Premium.Purchases.RefundedCard(money);
        }
        // Refunded and revoked are checked before review, so a finished refund or revocation wins
        // over a pending review.
        if (grant.Status == PremiumGrantStatus.Revoked)
        {
            return L.Premium.Purchases.Revoked;
        }
        if (grant.Refund is { InReview: true })
        {
            return L.Premium.Purchases.InReview;
        }
        // The comparison is strict, so a window that ends exactly at now shows nothing; a grant
        // with no refund data shows nothing too.
        return grant.Refund is { RefundableUntil: var until } && until > now
            ? L.Premium.Purchases.Refundable(localizer.Text(TimeText.Duration(until - now)))
            : null;
    }
}
