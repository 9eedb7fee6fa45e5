using AlteTor.Api.Auth;

namespace AlteTor.Session.Staff;

/// <summary>What a role may do, and within which limit a role's power is fenced.</summary>
public static class StaffPermissions
{
    /// <summary>The longest suspension a moderator may give.</summary>
    public const int ModeratorMaxSuspensionHours = 7 * 24;

    /// <summary>The feedback type that <see cref="StaffLimit.AccountFeedbackOnly"/> admits.</summary>
    public const string AccountFeedbackType = "account";

    static StaffAccess W(StaffLimit limit) => StaffAccess.Within(limit);

    static readonly StaffAccess Y = StaffAccess.Granted();
    static readonly StaffAccess N = StaffAccess.Denied;

    /// <summary>The longest span, in hours, a seven-day limit admits.</summary>
    public const int LimitedRefundWindowHours = 7 * 24;

    /// <summary>
    /// Access indexes this with no bounds check. There must be exactly one row per permission and
    /// four entries per row, and a permission or role value outside that range throws
    /// IndexOutOfRangeException.
    /// </summary>
    static readonly StaffAccess[][] Matrix =
    [
        // Rows are indexed by the StaffPermission value and columns by the
        // StaffRole value, so order the rows, never sort them.
        // Column order is Owner, Admin, Moderator, Support.
        [Y, Y, Y, Y],             // CreateRoom
        [Y, Y, Y, W(StaffLimit.WithLinkedFeedback)],          // ShutoffRoom
        [Y, Y, W(StaffLimit.UnderLiveGrant), W(StaffLimit.OneCompanyAtATime)],// LeaveRoom
        [Y, Y, W(StaffLimit.PersonalDataMasked), W(StaffLimit.UpTo7DaysForContent)],// ViewRecording
        [Y, Y, W(StaffLimit.PersonalDataMasked), W(StaffLimit.UpTo7DaysForContent)],// DeleteRecording
        [Y, Y, Y, Y],      // ReportSupport
        [Y, Y, W(StaffLimit.AccountFeedbackOnly), W(StaffLimit.AccountFeedbackOnly)],// RespondFeedback
        [Y, Y, W(StaffLimit.AccountFeedbackOnly), W(StaffLimit.Within7Days)],// RefundPurchase
        [Y, Y, Y, Y],                    // ReadMyJournal
        [W(StaffLimit.UpTo7Days), W(StaffLimit.UpTo7Days), W(StaffLimit.UpTo7Days), N],// SuspendAccount
        [Y, Y, W(StaffLimit.UnderLiveGrant), W(StaffLimit.OneCompanyAtATime)],// ReadActiveCompany
        [Y, Y, N, W(StaffLimit.AccountFeedbackOnly)],// ReadCompanyHistory
        [Y, Y, W(StaffLimit.PersonalDataMasked), W(StaffLimit.UpTo7DaysForContent)],// ReadPastRoom
        [Y, Y, Y, N],                // ReadLivePlayers
        [Y, Y, W(StaffLimit.ModerationMetrics), W(StaffLimit.ServerAndSupportMetrics)],// ReadServerMetrics
        [Y, Y, W(StaffLimit.ModerationMetrics), W(StaffLimit.ServerAndSupportMetrics)],// ReadUsageMetrics
        [Y, Y, N, N]                 // AssignStaff
    ];

    /// <summary>
    /// Id indexes this array by the permission's value, and Parse casts the position back. So it
    /// keeps the same order as the matrix rows and All.
    /// </summary>
    static readonly string[] Ids =
    [
        "room.create",
        "room.shutoff",
        "room.leave",
        "room.viewRecording",
        "room.deleteRecording",
        "room.reportSupport",
        "room.respondFeedback",
        "room.refundPurchase",
        "room.readMyJournal",
        "account.suspend",
        "account.read.company.active",
        "account.read.company.history",
        "account.read.room.history",
        "account.read.room.live",
        "operations.server",
        "operations.server.usage",
        "staff.assign",
    ];

    /// <summary>
    /// LimitId indexes this by the limit's value, so its order follows StaffLimit. These strings
    /// reach the wire as StaffDecision.RefusalId.
    /// </summary>
    static readonly string[] LimitIds = ["audit", "owner", "admin", "moderator", "support", "feedback", "grant", "personalData", "content", "models", "company", "feedbackReasons", "feedbackAccount", "metricsModeration", "metricsServer", "days", "hours", "7days", "7daysContent", "unanswered"];

    /// <summary>Roles in seniority order, most privileged first.</summary>
    public static IReadOnlyList<StaffRole> Roles { get; } = [StaffRole.Owner, StaffRole.Admin, StaffRole.Moderator, StaffRole.Support];

    /// <summary>Every permission, in the order the matrix is written in.</summary>
    public static IReadOnlyList<StaffPermission> All { get; } =
        [StaffPermission.CreateRoom, StaffPermission.ShutoffRoom, StaffPermission.LeaveRoom,
         StaffPermission.ViewRecording, StaffPermission.DeleteRecording,
         StaffPermission.ReportSupport, StaffPermission.RespondFeedback, StaffPermission.RefundPurchase, StaffPermission.ReadMyJournal, StaffPermission.SuspendAccount,
         StaffPermission.ReadActiveCompany, StaffPermission.ReadCompanyHistory, StaffPermission.ReadPastRoom,
         StaffPermission.ReadLivePlayers, StaffPermission.ReadServerMetrics, StaffPermission.ReadUsageMetrics,
         StaffPermission.AssignStaff];

    /// <summary>Stable wire id of a permission.</summary>
    public static string Id(StaffPermission permission) => Ids[(int)permission];

    /// <summary>Permission named by a wire id.</summary>
    public static StaffPermission Parse(string id)
    {
        // Matching is ordinal and case-sensitive. A null id matches nothing, so it throws like any
        // unknown id.
        var n = Array.IndexOf(Ids, id);
        if (n < 0) throw new ArgumentOutOfRangeException(nameof(id), id, "No such staff permission.");
        return (StaffPermission)n;
    }

    /// <summary>Stable wire id of a limit.</summary>
    public static string LimitId(StaffLimit limit) => LimitIds[(int)limit];

    /// <summary>Permission named by a wire id. False for an id nothing issues, without throwing.</summary>
    public static bool TryParse(string id, out StaffPermission permission)
    {
        var n = id is null ? -1 : Array.IndexOf(Ids, id);
        // Zero is still a real permission value, so on failure only the return value tells it
        // apart.
        permission = n >= 0 ? (StaffPermission)n : 0;
        return n >= 0;
    }

    /// <summary>Limit named by a wire id. False for an id nothing issues, as in <see cref="TryParse"/>.</summary>
    public static bool TryParseLimit(string id, out StaffLimit limit)
    {
        var n = id is null ? -1 : Array.IndexOf(LimitIds, id);
        limit = n >= 0 ? (StaffLimit)n : 0;
        return n >= 0;
    }

    /// <summary>Stable wire id of a role.</summary>
    public static string RoleId(StaffRole role) => role switch
    {
        StaffRole.Owner     => "owner",
        StaffRole.Admin     => "admin",
        StaffRole.Moderator => "moderator",
        _                   => "support"
    };

    /// <summary>Role named by a wire id. Throws for an id this catalogue does not know.</summary>
    public static StaffRole ParseRole(string id)
    {
        // Goes through RoleId so the two never disagree on an id. Comparison is ordinal, so a null
        // or differently cased id throws.
        foreach (var role in Roles)
            if (RoleId(role) == id) return role;
        throw new ArgumentOutOfRangeException(nameof(id), id, "No such staff role.");
    }

    /// <summary>What a role may do with a permission, limits included.</summary>
    public static StaffAccess Access(StaffRole role, StaffPermission permission) => Matrix[(int)permission][(int)role];

    /// <summary>The roles that may at least sometimes do it, in seniority order.</summary>
    public static IReadOnlyList<StaffRole> RolesThatMay(StaffPermission permission)
    {
        var roles = new List<StaffRole>();
        // Limited grants count as granted here. For SuspendAccount this gives Owner, Admin and
        // Moderator, and leaves out Support, which is denied.
        roles.AddRange(Roles.Where(role => Access(role, permission).Granted));
        return roles.AsReadOnly();
    }

    /// <summary>
    /// Whether a role's standing allows one action. Facts left out count as unknown,
    /// and an unknown fact never satisfies a limit.
    /// </summary>
    public static StaffDecision Decide(StaffRole role, StaffPermission permission, StaffActionFacts? facts = null)
    {
        var access = Access(role, permission);
        // Role refusal is settled before any fact is read, so ByRole never depends on what the
        // caller supplied.
        if (!access.Granted) return new StaffDecision(Allowed: false, ByRole: true);
        // A grant without a limit allows the action whatever the facts say.
        if (access.Limit is not { } need) return new StaffDecision(Allowed: true, ByRole: false);

        // Missing facts become an empty record whose fields are all null. Every limit below is
        // false on null, so a limited grant with no facts is refused.
        return Within(need, facts ?? new StaffActionFacts())
            ? new StaffDecision(Allowed: true, ByRole: false)
            : new StaffDecision(Allowed: false, ByRole: false, Limit: need);
    }

    /// <summary>
    /// Ranges are inclusive at the top. With LimitedRefundWindowHours at 168, a duration of 168
    /// passes, 168.5 fails and 0 fails, while a charge age of 0 passes and a negative one fails.
    /// NaN fails every range. Groups compare ordinally, so "Server" matches no metrics limit.
    /// </summary>
    static bool Within(StaffLimit limit, StaffActionFacts facts) => limit switch
    {
        StaffLimit.WithLinkedFeedback => facts.LinkedTo == StaffReasonLink.Feedback,
        StaffLimit.UnderLiveGrant     => facts.LiveGrant == true,
        StaffLimit.PersonalDataMasked => facts.PersonalDataShown == false,
        StaffLimit.UpTo7DaysForContent => facts.ForContent == true && facts.DurationHours is > 0 and <= LimitedRefundWindowHours,
        StaffLimit.Within7Days        => facts.ChargeAgeHours is >= 0 and <= LimitedRefundWindowHours,
        StaffLimit.OneCompanyAtATime  => facts.ManyCompanies == false,
        StaffLimit.AccountFeedbackOnly   => facts.FeedbackType == AccountFeedbackType,
        StaffLimit.ModerationMetrics     => facts.MetricsGroup == "moderation",
        StaffLimit.ServerAndSupportMetrics => facts.MetricsGroup == "server" || facts.MetricsGroup == "support",
        _ => facts.AllEntries == false
    };
}

/// <summary>Whether a role's standing allows one action, and if not, the limit met.</summary>
/// <param name="ByRole">Refused by role alone, regardless of facts.</param>
/// <param name="Limit">Set only when this role was granted within the permission and the facts fell outside that limit.</param>
public readonly record struct StaffDecision(bool Allowed, bool ByRole, StaffLimit? Limit = null)
{
    /// <summary>Wire id of the refusal: "role" when refused by role, the limit's id when refused by a limit, null when allowed.</summary>
    public string? RefusalId => Allowed ? null : ByRole ? "role" : Limit is { } limit ? StaffPermissions.LimitId(limit) : null;
}
