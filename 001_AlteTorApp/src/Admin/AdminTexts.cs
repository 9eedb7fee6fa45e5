/*
 * Turns staff roles, permissions and limits into localized messages for the admin area. Band and
 * Refusal build on the role and limit lookups and ask StaffPermissions what a role may do, so
 * these texts follow the permission table rather than copying it. The result is one message or a
 * short list of them, ready for display.
 */
using AlteTor.Api.Auth;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

public static class AdminTexts
{
    /// <summary>
    /// Any role other than Owner, Admin or Moderator gets the Support label, including values
    /// outside the named enum members.
    /// </summary>
    public static Msg Role(StaffRole role) => role switch
    {
        StaffRole.Owner => L.Admin.Role.Owner,
        StaffRole.Admin => L.Admin.Role.Admin,
        StaffRole.Moderator => L.Admin.Role.Moderator,
        _ => L.Admin.Role.Support,
    };

    /// <summary>
    /// Returns the area label and the role label, and adds the god-view tag only when
    /// StaffPermissions grants WorldGodView to the role. A role without that grant gets two entries
    /// and a role with it gets three.
    /// </summary>
    public static IReadOnlyList<Msg> Band(StaffRole role)
    {
        IReadOnlyList<Msg> labels =
        [
            L.Admin.Band.Label,
            Role(role),
        ];
        // The spread builds a new list, so the two-entry list above is never changed.
        return StaffPermissions.Access(
            role,
            StaffPermission.WorldGodView).Granted
            ? [.. labels, L.Admin.Band.GodView]
            : labels;
    }

    /// <summary>
    /// Unlike Role and Limit, which fall back to a default text, an unmapped permission throws
    /// ArgumentOutOfRangeException. A new StaffPermission member therefore needs a case here before
    /// it can be shown.
    /// </summary>
    public static Msg Permission(StaffPermission permission) =>
        permission switch
        {
            StaffPermission.WorldGodView =>
                L.Admin.Permission.WorldGodView,
            StaffPermission.WorldViewAs =>
                L.Admin.Permission.WorldViewAs,
            StaffPermission.SecretDataGrant =>
                L.Admin.Permission.SecretDataGrant,
            StaffPermission.SecretDataRead =>
                L.Admin.Permission.SecretDataRead,
            StaffPermission.AccountsRead =>
                L.Admin.Permission.AccountsRead,
            StaffPermission.AccountsRevealPersonalData =>
                L.Admin.Permission.AccountsRevealPersonalData,
            StaffPermission.AccountsSuspend =>
                L.Admin.Permission.AccountsSuspend,
            StaffPermission.AccountsBan =>
                L.Admin.Permission.AccountsBan,
            StaffPermission.AccountsForceRename =>
                L.Admin.Permission.AccountsForceRename,
            StaffPermission.PremiumManual =>
                L.Admin.Permission.PremiumManual,
            StaffPermission.PaymentsRead =>
                L.Admin.Permission.PaymentsRead,
            StaffPermission.PaymentsRefund =>
                L.Admin.Permission.PaymentsRefund,
            StaffPermission.PaymentsReviewSecondRefund =>
                L.Admin.Permission.PaymentsReviewSecondRefund,
            StaffPermission.LedgerRead =>
                L.Admin.Permission.LedgerRead,
            StaffPermission.LedgerCheck =>
                L.Admin.Permission.LedgerCheck,
            StaffPermission.LedgerCorrect =>
                L.Admin.Permission.LedgerCorrect,
            StaffPermission.ItemsGrant =>
                L.Admin.Permission.ItemsGrant,
            StaffPermission.FreezesManage =>
                L.Admin.Permission.FreezesManage,
            StaffPermission.TransparencyPublish =>
                L.Admin.Permission.TransparencyPublish,
            StaffPermission.DataPrepare =>
                L.Admin.Permission.DataPrepare,
            StaffPermission.DataPublish =>
                L.Admin.Permission.DataPublish,
            StaffPermission.ModerationRead =>
                L.Admin.Permission.ModerationRead,
            StaffPermission.ModerationAct =>
                L.Admin.Permission.ModerationAct,
            StaffPermission.NamesManage =>
                L.Admin.Permission.NamesManage,
            StaffPermission.ChannelsModerate =>
                L.Admin.Permission.ChannelsModerate,
            StaffPermission.FeedbackRead =>
                L.Admin.Permission.FeedbackRead,
            StaffPermission.FeedbackTriage =>
                L.Admin.Permission.FeedbackTriage,
            StaffPermission.FeedbackGithubIssue =>
                L.Admin.Permission.FeedbackGithubIssue,
            StaffPermission.ReleasesManage =>
                L.Admin.Permission.ReleasesManage,
            StaffPermission.AnnouncementsManage =>
                L.Admin.Permission.AnnouncementsManage,
            StaffPermission.MaintenanceManage =>
                L.Admin.Permission.MaintenanceManage,
            StaffPermission.RoadmapManage =>
                L.Admin.Permission.RoadmapManage,
            StaffPermission.ApprovalsDecide =>
                L.Admin.Permission.ApprovalsDecide,
            StaffPermission.MetricsRead =>
                L.Admin.Permission.MetricsRead,
            StaffPermission.StaffManage =>
                L.Admin.Permission.StaffManage,
            StaffPermission.AuditRead =>
                L.Admin.Permission.AuditRead,
            StaffPermission.ScriptTokensManage =>
                L.Admin.Permission.ScriptTokensManage,
            _ => throw new ArgumentOutOfRangeException(
                nameof(permission),
                permission,
                null),
        };

    /// <summary>
    /// Any limit not listed, including values outside the named members, gets the OwnActions text.
    /// </summary>
    public static Msg Limit(StaffLimit limit) => limit switch
    {
        StaffLimit.WithLinkedFeedback =>
            L.Admin.Limit.WithLinkedFeedback,
        StaffLimit.UnderLiveGrant => L.Admin.Limit.UnderLiveGrant,
        StaffLimit.PersonalDataMasked =>
            L.Admin.Limit.PersonalDataMasked,
        StaffLimit.UpTo7DaysForContent =>
            L.Admin.Limit.UpTo7DaysForContent,
        StaffLimit.Within7Days => L.Admin.Limit.Within7Days,
        StaffLimit.OneCompanyAtATime =>
            L.Admin.Limit.OneCompanyAtATime,
        StaffLimit.AccountFeedbackOnly =>
            L.Admin.Limit.AccountFeedbackOnly,
        StaffLimit.ModerationMetrics =>
            L.Admin.Limit.ModerationMetrics,
        StaffLimit.ServerAndSupportMetrics =>
            L.Admin.Limit.ServerAndSupportMetrics,
        _ => L.Admin.Limit.OwnActions,
    };

    /// <summary>
    /// The role list from StaffPermissions is compared in exact order, so a combined label appears
    /// only for Owner alone, Owner then Admin, or Owner then Admin followed by Moderator or by
    /// Support. Any other list gets the Nobody text, including an empty one or the same roles in a
    /// different order.
    /// </summary>
    public static Msg OnlyRolesThatMay(StaffPermission permission)
    {
        IReadOnlyList<StaffRole> roles =
            StaffPermissions.RolesThatMay(permission);
        return roles.SequenceEqual([StaffRole.Owner])
            ? L.Admin.Only.Owner
            : roles.SequenceEqual([StaffRole.Owner, StaffRole.Admin])
                ? L.Admin.Only.OwnerAdmin
                : roles.SequenceEqual(
                [
                    StaffRole.Owner,
                    StaffRole.Admin,
                    StaffRole.Moderator,
                ])
                    ? L.Admin.Only.OwnerAdminModerator
                    : roles.SequenceEqual(
                    [
                        StaffRole.Owner,
                        StaffRole.Admin,
                        StaffRole.Support,
                    ])
                        ? L.Admin.Only.OwnerAdminSupport
                        : L.Admin.Only.Nobody;
    }

    /// <summary>
    /// Returns null when the decision allows the action. A denial that carries a limit is explained
    /// by that limit's text. A denial without a limit names the roles that may act, so if
    /// RolesThatMay returns only Owner, the owner-only text is shown.
    /// </summary>
    public static Msg? Refusal(
        StaffPermission permission,
        StaffDecision decision) =>
        decision.Allowed
            ? null
            : decision.Limit is { } limit
                ? Limit(limit)
                : OnlyRolesThatMay(permission);
}
