#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static partial class Admin
    {
        /// <summary>
        /// L and Admin are both partial, so other declarations of them add members to the same
        /// types. Of the classes nested here, only Permission is partial; the others must each be
        /// declared whole in one place.
        /// </summary>
        public static Msg WindowTitle => new("admin.windowTitle");

        public static class Band
        {
            public static Msg Label => new("admin.band.label");

            public static Msg GodView => new("admin.band.godView");
        }

        /// <summary>
        /// Four role names as fixed keys. Home.SignedInAs takes its role as a plain string, so
        /// nothing in this file ties that argument to these entries.
        /// </summary>
        public static class Role
        {
            public static Msg Owner => new("admin.role.owner");

            public static Msg Admin => new("admin.role.admin");

            public static Msg Moderator => new("admin.role.moderator");

            public static Msg Support => new("admin.role.support");
        }

        public static class Lock
        {
            public static Msg Title => new("admin.lock.title");

            public static Msg Idle => new("admin.lock.idle");

            public static Msg Restored => new("admin.lock.restored");

            public static Msg Code => new("admin.lock.code");

            public static Msg Unlock => new("admin.lock.unlock");
        }

        /// <summary>
        /// Each allowed set of roles is its own key rather than being assembled from Role entries,
        /// so a new combination needs a new member and a new key.
        /// </summary>
        public static class Only
        {
            public static Msg Owner => new("admin.only.owner");

            public static Msg OwnerAdmin => new("admin.only.ownerAdmin");

            public static Msg OwnerAdminModerator => new("admin.only.ownerAdminModerator");

            public static Msg OwnerAdminSupport => new("admin.only.ownerAdminSupport");

            public static Msg Nobody => new("admin.only.nobody");
        }

        /// <summary>
        /// The 7 in UpTo7DaysForContent and Within7Days exists only in the member names and keys.
        /// No argument carries it, so those Msg values hold the key alone.
        /// </summary>
        public static class Limit
        {
            public static Msg WithLinkedFeedback => new("admin.limit.withLinkedFeedback");

            public static Msg UnderLiveGrant => new("admin.limit.underLiveGrant");

            public static Msg PersonalDataMasked => new("admin.limit.personalDataMasked");

            public static Msg UpTo7DaysForContent => new("admin.limit.upTo7DaysForContent");

            public static Msg Within7Days => new("admin.limit.within7Days");

            public static Msg OneCompanyAtATime => new("admin.limit.oneCompanyAtATime");

            public static Msg AccountFeedbackOnly => new("admin.limit.accountFeedbackOnly");

            public static Msg ModerationMetrics => new("admin.limit.moderationMetrics");

            public static Msg ServerAndSupportMetrics => new("admin.limit.serverAndSupportMetrics");

            public static Msg OwnActions => new("admin.limit.ownActions");
        }

        public static class Home
        {
            public static Msg Title => new("admin.home.title");

            public static Msg About => new("admin.home.about");

            /// <summary>
            /// The value is stored under the name "role", and the C# parameter name plays no part.
            /// Renaming the parameter changes nothing, while editing the MsgArg name changes the
            /// name the value is stored under.
            /// </summary>
            public static Msg SignedInAs(string role) => new("admin.home.signedInAs", [new MsgArg("role", role)]);

            public static Msg TwoFactorOn => new("admin.home.twoFactorOn");

            public static Msg LockNow => new("admin.home.lockNow");

            public static Msg Permissions => new("admin.home.permissions");

            public static Msg Allowed => new("admin.home.allowed");

            public static Msg Limited => new("admin.home.limited");

            public static Msg Alerts => new("admin.home.alerts");

            public static Msg Queues => new("admin.home.queues");

            public static Msg Numbers => new("admin.home.numbers");

            public static Msg Unavailable => new("admin.home.unavailable");

            public static Msg AuditChain => new("admin.home.auditChain");

            public static Msg Grants => new("admin.home.grants");

            public static Msg GrantsNone => new("admin.home.grantsNone");

            /// <summary>
            /// Both values go into one list, count first and at second. count is a double, so an
            /// int converts implicitly; GrantsLive(3, now) stores 3.0. global:: makes System
            /// resolve to the root namespace even where a member named System is in scope, such as
            /// Gallery.Sample.System inside Sample.
            /// </summary>
            public static Msg GrantsLive(double count, global::System.DateTimeOffset at) => new("admin.home.grantsLive", [new MsgArg("count", count), new MsgArg("at", at)]);

            public static Msg FeedbackNew => new("admin.home.feedbackNew");

            public static Msg FeedbackNone => new("admin.home.feedbackNone");

            /// <summary>
            /// The caller picks between FeedbackNone and FeedbackCount. FeedbackCount(0) still
            /// builds the count key holding 0.0 and does not fall back to the none text.
            /// </summary>
            public static Msg FeedbackCount(double count) => new("admin.home.feedbackCount", [new MsgArg("count", count)]);

            public static Msg Summary => new("admin.home.summary");

            public static Msg SummaryNone => new("admin.home.summaryNone");

            public static Msg Online => new("admin.home.online");

            /// <summary>
            /// OnlineCount and SignupsCount share this shape, one double under "count". Online and
            /// Signups are the bare keys beside them.
            /// </summary>
            public static Msg OnlineCount(double count) => new("admin.home.onlineCount", [new MsgArg("count", count)]);

            public static Msg Signups => new("admin.home.signups");

            public static Msg SignupsCount(double count) => new("admin.home.signupsCount", [new MsgArg("count", count)]);

            public static Msg RequiredVersion => new("admin.home.requiredVersion");

            public static Msg RequiredNone => new("admin.home.requiredNone");

            /// <summary>
            /// version is passed through as the caller's string; nothing here parses or compares
            /// it. RequiredPending puts it first and at second.
            /// </summary>
            public static Msg RequiredIs(string version) => new("admin.home.requiredIs", [new MsgArg("version", version)]);

            public static Msg RequiredPending(string version, global::System.DateTimeOffset at) => new("admin.home.requiredPending", [new MsgArg("version", version), new MsgArg("at", at)]);

            public static Msg Reconciliation => new("admin.home.reconciliation");

            /// <summary>
            /// Reconciliation has three outcome keys: Alert carries a count, Clean carries a
            /// moment, and None carries nothing. Which one applies is decided outside these
            /// accessors.
            /// </summary>
            public static Msg ReconciliationAlert(double count) => new("admin.home.reconciliationAlert", [new MsgArg("count", count)]);

            public static Msg ReconciliationClean(global::System.DateTimeOffset at) => new("admin.home.reconciliationClean", [new MsgArg("at", at)]);

            public static Msg ReconciliationNone => new("admin.home.reconciliationNone");

            public static Msg RuleOnePerson => new("admin.home.ruleOnePerson");

            public static Msg RuleTwoPeople => new("admin.home.ruleTwoPeople");

            /// <summary>
            /// kind is a free string. UnknownValue adds value after it, so its list order is kind,
            /// then value.
            /// </summary>
            public static Msg Unknown(string kind) => new("admin.home.unknown", [new MsgArg("kind", kind)]);

            public static Msg UnknownValue(string kind, string value) => new("admin.home.unknownValue", [new MsgArg("kind", kind), new MsgArg("value", value)]);

            public static Msg Open => new("admin.home.open");

            public static Msg RefundRequests => new("admin.home.refundRequests");

            public static Msg RefundRequestsNone => new("admin.home.refundRequestsNone");

            public static Msg RefundRequestsCount(double count, global::System.DateTimeOffset at) => new("admin.home.refundRequestsCount", [new MsgArg("count", count), new MsgArg("at", at)]);

            public static Msg Unapplied => new("admin.home.unapplied");

            public static Msg UnappliedNone => new("admin.home.unappliedNone");
        }

        public static partial class Permission
        {
            /// <summary>
            /// All keys shown begin with admin.permission. Because Permission is partial, another
            /// declaration of it can add more permission keys to this same class.
            /// </summary>
            public static Msg WorldGodView => new("admin.permission.worldGodView");

            public static Msg WorldViewAs => new("admin.permission.worldViewAs");

            public static Msg SecretDataGrant => new("admin.permission.secretDataGrant");

            public static Msg SecretDataRead => new("admin.permission.secretDataRead");

            public static Msg AccountsRead => new("admin.permission.accountsRead");

            public static Msg AccountsRevealPersonalData => new("admin.permission.accountsRevealPersonalData");

            public static Msg AccountsSuspend => new("admin.permission.accountsSuspend");

            public static Msg AccountsBan => new("admin.permission.accountsBan");

            public static Msg AccountsForceRename => new("admin.permission.accountsForceRename");

            public static Msg PremiumManual => new("admin.permission.premiumManual");

            public static Msg PaymentsRead => new("admin.permission.paymentsRead");
        }
    }
}
