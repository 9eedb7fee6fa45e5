// A stand-in for the game's backend: the payments desk — an account's charges and the premium days they
// bought, the players' refund requests and their approval or refusal, staff refunds (within seven days by
// any refunding staff, later only by an owner with a second factor), and the reconciliation of charges
// against premium. No payment provider stands behind it: only a test's own call records a charge or a
// player's refund request (Charge, RequestRefund), and there are no provider events to list or retry.
using AlteTor.Contracts.Admin;
using Api = AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

/// <summary>One card charge and the premium grant it paid for.</summary>
public sealed record ChargeRecord(string ChargeId, Guid AccountId, int Amount, string Currency, DateTimeOffset ChargedAt, Guid GrantId)
{
    public bool Refunded { get; set; }
}

public sealed partial class AdminDesk
{
    private static readonly TimeSpan RefundWindow = TimeSpan.FromDays(7);

    public Dictionary<string, ChargeRecord> Charges { get; } = new(StringComparer.Ordinal);

    public Dictionary<Guid, RefundRequestDto> RefundRequests { get; } = [];

    /// <summary>The refunds made, for the transparency counts.</summary>
    public List<(string ChargeId, DateTimeOffset RefundedAt)> Refunds { get; } = [];

    internal StaffChargeDtoRefund RefundAccess(ChargeRecord charge, DateTimeOffset now) =>
        charge.Refunded ? StaffChargeDtoRefund.None : now - charge.ChargedAt <= RefundWindow ? StaffChargeDtoRefund.Within7Days : StaffChargeDtoRefund.OwnerOnly;
}

public sealed partial class GameState
{
    /// <summary>Records a paid card charge buying premium days, as the payment provider would; only a test calls this.</summary>
    public string Charge(Guid accountId, int days, int amount, string currency)
    {
        lock (Gate)
        {
            var grant = AddGrant(accountId, days, Api.PremiumGrantSource.CardCharge, amount, currency);
            var charge = new ChargeRecord("ch_" + Token(12), accountId, amount, currency, Now, grant.Id);
            Admin.Charges[charge.ChargeId] = charge;
            return charge.ChargeId;
        }
    }

    /// <summary>A player's request to refund a charge; only a test calls this.</summary>
    public Guid RequestRefund(string chargeId)
    {
        lock (Gate)
        {
            var charge = Admin.Charges[chargeId];
            var request = new RefundRequestDto
            {
                RequestId = Guid.NewGuid(), AccountId = charge.AccountId, GrantId = charge.GrantId, ChargeId = chargeId, RequestedAt = Now,
                Status = RefundRequestDtoStatus.Pending,
            };
            Admin.RefundRequests[request.RequestId] = request;
            return request.RequestId;
        }
    }

    /// <summary>Refunds a charge: its premium grant ends now, and how much premium time that took away.</summary>
    internal StaffRefundedDto Refund(ChargeRecord charge)
    {
        var late = Admin.RefundAccess(charge, Now) == StaffChargeDtoRefund.OwnerOnly;
        charge.Refunded = true;
        var removed = 0L;
        if (PremiumGrants.GetValueOrDefault(charge.AccountId)?.FirstOrDefault(grant => grant.Id == charge.GrantId) is { } grant)
        {
            var end = grant.StartsAt > Now ? grant.StartsAt : Now;
            removed = (long)(grant.EndsAt - end).TotalMilliseconds;
            (grant.EndsAt, grant.Status) = (end, Api.PremiumGrantStatus.Refunded);
        }
        Admin.Refunds.Add((charge.ChargeId, Now));
        foreach (var request in Admin.RefundRequests.Values.Where(one => one.ChargeId == charge.ChargeId && one.Status == RefundRequestDtoStatus.Pending))
            (request.Status, request.DecidedAt) = (RefundRequestDtoStatus.Approved, Now);
        return new StaffRefundedDto { ChargeId = charge.ChargeId, AccountId = charge.AccountId, RemovedMs = removed, PremiumEndsAt = PremiumEndsAt(charge.AccountId), Late = late };
    }
}

public sealed partial class GameServerApp
{
    private static void MapAdminPayments(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/payments/accounts/{accountId:guid}", (Guid accountId, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Accounts.All(one => one.Id != accountId)) return Refuse(404, "NOT_FOUND", "No such account.");
                var endsAt = state.PremiumEndsAt(accountId);
                return Json(new AccountPaymentsDto
                {
                    AccountId = accountId, StripeAvailable = false,
                    Charges = [.. state.Admin.Charges.Values.Where(one => one.AccountId == accountId).Select(one => new StaffChargeDto
                    {
                        ChargeId = one.ChargeId, Amount = one.Amount, Currency = one.Currency, ChargedAt = one.ChargedAt, Paid = true, Refunded = one.Refunded,
                        GrantId = one.GrantId, Refund = state.Admin.RefundAccess(one, state.Now),
                    })],
                    Premium = new AccountPremiumDto { Active = endsAt is not null, EndsAt = endsAt },
                    Grants = PaymentGrants(state, accountId),
                    RefundRequests = [.. state.Admin.RefundRequests.Values.Where(one => one.AccountId == accountId)],
                });
            }
        });

        admin.MapGet("/payments/refund-requests", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Json(new RefundQueueDto
                {
                    Requests = [.. state.Admin.RefundRequests.Values.Where(one => one.Status == RefundRequestDtoStatus.Pending).OrderBy(one => one.RequestedAt)
                        .Select(one => new RefundQueueItemDto
                        {
                            Request = one, Payments = PaymentGrants(state, one.AccountId),
                            Requests = [.. state.Admin.RefundRequests.Values.Where(other => other.AccountId == one.AccountId && other != one)],
                        })],
                });
            }
        });

        admin.MapPost("/payments/refund-requests/{requestId:guid}/approve", (Guid requestId, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.Admin.RefundRequests.TryGetValue(requestId, out var request)) return Refuse(404, "NOT_FOUND", "No such request.");
                if (request.Status != RefundRequestDtoStatus.Pending) return Refuse(409, "CONFLICT", "The request is decided already.");
                state.Refund(state.Admin.Charges[request.ChargeId]);
                state.Record(staff!, session, "payments.approve", "refund", requestId);
                return Json(request);
            }
        });

        admin.MapPost("/payments/refund-requests/{requestId:guid}/refuse", (Guid requestId, RefuseRefundRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode)) is { } refused) return refused;
                if (!state.Admin.RefundRequests.TryGetValue(requestId, out var request)) return Refuse(404, "NOT_FOUND", "No such request.");
                if (request.Status != RefundRequestDtoStatus.Pending) return Refuse(409, "CONFLICT", "The request is decided already.");
                (request.Status, request.DecidedAt, request.Reason) = (RefundRequestDtoStatus.Refused, state.Now, body.Reason.Trim());
                state.Record(staff!, session, "payments.refuse", "refund", requestId, body.Reason, body.CaseRef);
                return Json(request);
            }
        });

        admin.MapPost("/payments/refunds", (StaffRefundDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.Admin.Charges.TryGetValue(body.ChargeId, out var charge)) return Refuse(404, "NOT_FOUND", "No such charge.");
                var access = state.Admin.RefundAccess(charge, state.Now);
                if (access == StaffChargeDtoRefund.None) return Refuse(409, "CONFLICT", "This charge is refunded already.");
                // Past the window only an owner refunds, and with a second factor.
                if (access == StaffChargeDtoRefund.OwnerOnly && staff!.StaffRole != Api.StaffRole.Owner)
                    return Refuse(403, "STAFF_PERMISSION_REQUIRED", "Past seven days only an owner refunds.");
                if (state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, stepUp: access == StaffChargeDtoRefund.OwnerOnly) is { } heavy)
                    return heavy;
                var refunded = state.Refund(charge);
                state.Record(staff!, session, "payments.refund", "charge", charge.ChargeId, body.Reason, body.CaseRef);
                return Json(refunded);
            }
        });

        admin.MapGet("/payments/events", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Json(new StripeEventsDto());
            }
        });

        admin.MapPost("/payments/events/{eventId}/retry", (string eventId, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Refuse(404, "NOT_FOUND", "No such event.");
            }
        });

        admin.MapGet("/payments/reconciliation", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                return Json(new ReconciliationDto
                {
                    Report = new ReconciliationReportDto
                    {
                        Day = state.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), CheckedAt = state.Now,
                        Differences = [.. state.Admin.Charges.Values.Where(one => PaymentGrants(state, one.AccountId).All(grant => grant.GrantId != one.GrantId))
                            .Select(one => new BillingDifferenceDto { Kind = BillingDifferenceDtoKind.MissingGrant, StripeId = one.ChargeId })],
                    },
                    Unapplied = Unapplied(state),
                });
            }
        });
    }

    private static List<PaymentGrantDto> PaymentGrants(GameState state, Guid accountId) =>
        [.. state.PremiumGrants.GetValueOrDefault(accountId, []).Select(grant => new PaymentGrantDto
        {
            GrantId = grant.Id, Source = By<PaymentGrantDtoSource>(grant.Source), Days = grant.Days, StartsAt = grant.StartsAt,
            EndsAt = grant.EndsAt, Status = By<PaymentGrantDtoStatus>(grant.Status), Amount = grant.Amount, Currency = grant.Currency,
            EndedAt = grant.Status == Api.PremiumGrantStatus.Refunded ? grant.EndsAt : null,
        })];

    /// <summary>Refunded charges whose premium still runs.</summary>
    private static List<UnappliedPaymentDto> Unapplied(GameState state) =>
        [.. state.Admin.Charges.Values.Where(one => one.Refunded && state.PremiumGrants.GetValueOrDefault(one.AccountId, [])
                .Any(grant => grant.Id == one.GrantId && grant.EndsAt > state.Now))
            .Select(one => new UnappliedPaymentDto { Kind = UnappliedPaymentDtoKind.Refund, StripeId = one.ChargeId, Day = one.ChargedAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) })];
}
