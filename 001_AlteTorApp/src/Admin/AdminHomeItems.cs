/*
 * Turns admin home-screen rows into localized text keyed by each row's string kind: the detail
 * card it opens, its title, its status line, whether it is urgent, why it is unavailable, and how
 * a heavy-action rule reads. Every method is static and stateless and chooses its result by
 * switching on the kind constants below. Kinds not listed reach default arms that show the raw
 * kind instead of throwing.
 */
using System.Globalization;
using AlteTor.Api.Admin;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

public static class AdminHomeItems
{
    /// <summary>
    /// Kinds are matched by exact string equality; SignupsToday has no detail card, so PanelOf
    /// returns null for it.
    /// </summary>
    public const string AuditChain = "audit.chain";
    public const string SecretDataGrants = "secret-data.grants";
    public const string NewFeedback = "feedback.new";
    public const string SummaryToPublish = "transparency.summary-to-publish";
    public const string Online = "players.online";
    public const string SignupsToday = "accounts.signups-today";
    public const string RequiredVersion = "client.required-version";
    public const string Reconciliation = "billing.reconciliation";
    public const string RefundRequests = "billing.refund-requests";
    public const string UnappliedPayments = "billing.unapplied-payments";

    /// <summary>Which detail card a placeholder row opens, or null where the console has none.</summary>
    public static string? PanelOf(string kind) => kind switch
    {
        AuditChain => "admin.audit",
        SecretDataGrants => "admin.staff",
        NewFeedback => "admin.feedback",
        SummaryToPublish => "admin.transparency",
        Online or RequiredVersion => "admin.releases",
        Reconciliation or RefundRequests or UnappliedPayments => "admin.payments",
        _ => null,
    };

    /// <summary>
    /// An unrecognized kind is titled with its raw kind string through Unknown.
    /// </summary>
    public static Msg Name(AdminHomeItem item) => item.Kind switch
    {
        AuditChain => L.Admin.Home.AuditChain,
        SecretDataGrants => L.Admin.Home.Grants,
        NewFeedback => L.Admin.Home.FeedbackNew,
        SummaryToPublish => L.Admin.Home.Summary,
        Online => L.Admin.Home.Online,
        SignupsToday => L.Admin.Home.Signups,
        RequiredVersion => L.Admin.Home.RequiredVersion,
        Reconciliation => L.Admin.Home.Reconciliation,
        RefundRequests => L.Admin.Home.RefundRequests,
        UnappliedPayments => L.Admin.Home.Unapplied,
        _ => L.Admin.Home.Unknown(item.Kind),
    };

    public static Msg Line(AdminHomeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A missing count reads as zero, so arms that require count > 0 show their "none" text;
        // for example, NewFeedback with a null Count gives FeedbackNone.
        var count = item.Count ?? 0;
        // Attention takes precedence over a timestamp in several arms: an AuditChain row with
        // Attention and Count 2 gives ChainBroken(2) even when At is set. Reconciliation alerts
        // only when Attention and a positive count hold together, and otherwise falls back to At.
        // The default arm prefers Text, then Count as invariant-culture digits, then "-".
        return item.Kind switch
        {
            AuditChain => item.Attention
                ? L.Admin.Audit.ChainBroken(count)
                : item.At is { } checkedAt
                    ? L.Admin.Audit.ChainIntact(checkedAt)
                    : L.Admin.Audit.ChainUnchecked,
            SecretDataGrants => count > 0 && item.At is { } liveSince
                ? L.Admin.Home.GrantsLive(count, liveSince)
                : L.Admin.Home.GrantsNone,
            NewFeedback => count > 0 ? L.Admin.Home.FeedbackCount(count) : L.Admin.Home.FeedbackNone,
            SummaryToPublish => item.Text is { } title
                ? L.Admin.Transparency.Alert(title)
                : L.Admin.Home.SummaryNone,
            Online => L.Admin.Home.OnlineCount(count),
            SignupsToday => L.Admin.Home.SignupsCount(count),
            // A changed number and an explicit publication time are different facts; the version
            // is a typed client identifier, not translated business copy.
            RequiredVersion => item.Text is { } version
                ? item.At is { } since
                    ? L.Admin.Home.RequiredPending(version, since)
                    : L.Admin.Home.RequiredIs(version)
                : L.Admin.Home.RequiredNone,
            Reconciliation => item.Attention && count > 0
                ? L.Admin.Home.ReconciliationAlert(count)
                : item.At is { } reconciledAt
                    ? L.Admin.Home.ReconciliationClean(reconciledAt)
                    : L.Admin.Home.ReconciliationNone,
            RefundRequests => count > 0 && item.At is { } requestedAt
                ? L.Admin.Home.RefundRequestsCount(count, requestedAt)
                : L.Admin.Home.RefundRequestsNone,
            UnappliedPayments => count > 0 && item.Attention
                ? L.Admin.Payments.Unapplied(count, item.Text ?? "-")
                : L.Admin.Home.UnappliedNone,
            _ => L.Admin.Home.UnknownValue(item.Kind, item.Text
                ?? item.Count?.ToString(CultureInfo.InvariantCulture)
                ?? "-"),
        };
    }

    /// <summary>Only unapplied money that needs attention is urgent.</summary>
    public static bool Urgent(AdminHomeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only the UnappliedPayments kind can be urgent, and only while its Attention flag is set;
        // the count plays no part.
        return item.Kind == UnappliedPayments && item.Attention;
    }

    /// <summary>
    /// Returns only the refusal the API itself normalized.
    /// </summary>
    public static Msg? Refusal(AdminHomeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Rows in any state other than Unavailable have no refusal. A parsed limit is checked
        // before the permission. When neither parses, the text says nobody may act.
        if (item.State != AdminHomeItemState.Unavailable) return null;
        if (StaffPermissions.TryParseLimit(item.Refusal, out var limit))
            return AdminTexts.Limit(limit);
        return StaffPermissions.TryParse(item.Permission, out var permission)
            ? AdminTexts.OnlyRolesThatMay(permission)
            : L.Admin.Only.Nobody;
    }

    /// <summary>
    /// Any rule other than TwoPeople reads as the one-person rule.
    /// </summary>
    public static Msg Rule(HeavyActionRule rule) => rule == HeavyActionRule.TwoPeople
        ? L.Admin.Home.RuleTwoPeople
        : L.Admin.Home.RuleOnePerson;
}
