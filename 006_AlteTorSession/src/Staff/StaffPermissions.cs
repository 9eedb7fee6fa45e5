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

    static readonly StaffAccess Y = StaffAccess.Allowed;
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
        [Y, Y, N, N],             // WorldGodView
        [Y, Y, W(StaffLimit.PersonalDataMasked), N],// WorldViewAs
        [Y, Y, N, N],             // SecretDataGrant
        [W(StaffLimit.UnderLiveGrant), W(StaffLimit.UnderLiveGrant), N, N],// SecretDataRead
        [Y, Y, Y, Y],             // AccountsRead
        [Y, W(StaffLimit.UnderLiveGrant), N, N],// AccountsRevealPersonalData
        [Y, Y, W(StaffLimit.UpTo7DaysForContent), N],// AccountsSuspend
        [Y, Y, N, N],             // AccountsBan
        [Y, Y, Y, N],             // AccountsForceRename
        [Y, Y, N, N],             // PremiumManual
        [Y, Y, N, Y],             // PaymentsRead
        [Y, Y, N, W(StaffLimit.Within7Days)],// PaymentsRefund
        [Y, Y, N, N],             // PaymentsReviewSecondRefund
        [Y, Y, N, W(StaffLimit.OneCompanyAtATime)],// LedgerRead
        [Y, Y, N, N],             // LedgerCheck
        [Y, N, N, N],             // LedgerCorrect
        [Y, Y, N, N],             // ItemsGrant
        [Y, Y, N, N],             // FreezesManage
        [Y, N, N, N],             // TransparencyPublish
        [Y, Y, N, N],             // DataPrepare
        [Y, Y, N, N],             // DataPublish
        [Y, Y, Y, N],             // ModerationRead
        [Y, Y, Y, N],             // ModerationAct
        [Y, Y, Y, N],             // NamesManage
        [Y, Y, Y, N],             // ChannelsModerate
        [Y, Y, Y, Y],             // FeedbackRead
        [Y, Y, W(StaffLimit.AccountFeedbackOnly), W(StaffLimit.AccountFeedbackOnly)],// FeedbackTriage
        [Y, Y, N, W(StaffLimit.WithLinkedFeedback)],// FeedbackGithubIssue
        [Y, Y, N, N],             // ReleasesManage
        [Y, Y, N, N],             // AnnouncementsManage
        [Y, Y, N, N],             // MaintenanceManage
        [Y, Y, N, N],             // RoadmapManage
        [Y, Y, N, N],             // ApprovalsDecide
        [Y, Y, W(StaffLimit.ModerationMetrics), W(StaffLimit.ServerAndSupportMetrics)],// MetricsRead
        [Y, N, N, N],             // StaffManage
        [Y, Y, W(StaffLimit.OwnActions), W(StaffLimit.OwnActions)],// AuditRead
        [Y, N, N, N]              // ScriptTokensManage
    ];

    /// <summary>
    /// Id indexes this array by the permission's value, and Parse casts the position back. So it
    /// keeps the same order as the matrix rows and All.
    /// </summary>
    static readonly string[] Ids =
    [
        "worldGodView",
        "worldViewAs",
        "secretDataGrant",
        "secretDataRead",
        "accountsRead",
        "accountsRevealPersonalData",
        "accountsSuspend",
        "accountsBan",
        "accountsForceRename",
        "premiumManual",
        "paymentsRead",
        "paymentsRefund",
        "paymentsReviewSecondRefund",
        "ledgerRead",
        "ledgerCheck",
        "ledgerCorrect",
        "itemsGrant",
        "freezesManage",
        "transparencyPublish",
        "dataPrepare",
        "dataPublish",
        "moderationRead",
        "moderationAct",
        "namesManage",
        "channelsModerate",
        "feedbackRead",
        "feedbackTriage",
        "feedbackGithubIssue",
        "releasesManage",
        "announcementsManage",
        "maintenanceManage",
        "roadmapManage",
        "approvalsDecide",
        "metricsRead",
        "staffManage",
        "auditRead",
        "scriptTokensManage",
    ];

    /// <summary>
    /// LimitId indexes this by the limit's value, so its order follows StaffLimit. These strings
    /// reach the wire as StaffDecision.RefusalId.
    /// </summary>
    static readonly string[] LimitIds = ["feedback", "grant", "personalData", "7daysContent", "7days", "company", "feedbackAccount", "metricsModeration", "metricsServer", "audit"];

    /// <summary>Roles in seniority order, most privileged first.</summary>
    public static IReadOnlyList<StaffRole> Roles { get; } = [StaffRole.Owner, StaffRole.Admin, StaffRole.Moderator, StaffRole.Support];

    /// <summary>Every permission, in the order the matrix is written in.</summary>
    public static IReadOnlyList<StaffPermission> All { get; } = Enum.GetValues<StaffPermission>();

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
        // Limited grants count as granted here. For AccountsSuspend this gives Owner, Admin and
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
