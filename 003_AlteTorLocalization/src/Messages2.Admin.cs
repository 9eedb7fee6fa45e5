#pragma warning disable CA1310, CA1863
using AlteTor.Localization.Msgs;

namespace AlteTor.Localization;

public static partial class Messages2
{
    public static partial class Admin
    {
        /// <summary>
        /// Admin keys start with "admin." and follow the same lower camel case path rule. For
        /// example, Limit.UpTo7DaysForContent gives "admin.limit.upTo7DaysForContent".
        /// </summary>
        public static global::AlteTor.Localization.Msgs.Msg WindowTitle => new("admin.windowTitle");

        public static class Band
        {
            public static global::AlteTor.Localization.Msgs.Msg Label => new("admin.band.label");

            /// <summary>
            /// Band.GodView ("admin.band.godView") and Permission.WorldGodView
            /// ("admin.permission.worldGodView") are separate keys.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg GodView => new("admin.band.godView");
        }

        public static class Role
        {
            public static global::AlteTor.Localization.Msgs.Msg Owner => new("admin.role.owner");

            /// <summary>
            /// Inside Role, the name Admin refers to this property, not to the enclosing Admin
            /// class. Code written in Role that needs the class must qualify it.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Admin => new("admin.role.admin");

            public static global::AlteTor.Localization.Msgs.Msg Moderator => new("admin.role.moderator");

            public static global::AlteTor.Localization.Msgs.Msg Support => new("admin.role.support");
        }

        public static class Lock
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("admin.lock.title");

            public static global::AlteTor.Localization.Msgs.Msg Idle => new("admin.lock.idle");

            public static global::AlteTor.Localization.Msgs.Msg Restored => new("admin.lock.restored");

            public static global::AlteTor.Localization.Msgs.Msg Code => new("admin.lock.code");

            public static global::AlteTor.Localization.Msgs.Msg Unlock => new("admin.lock.unlock");
        }

        /// <summary>
        /// Each Only entry is a fixed key with no values. No role list is computed here, so a new
        /// combination needs its own key.
        /// </summary>
        public static class Only
        {
            public static global::AlteTor.Localization.Msgs.Msg Owner => new("admin.only.owner");

            public static global::AlteTor.Localization.Msgs.Msg OwnerAdmin => new("admin.only.ownerAdmin");

            public static global::AlteTor.Localization.Msgs.Msg OwnerAdminModerator => new("admin.only.ownerAdminModerator");

            public static global::AlteTor.Localization.Msgs.Msg OwnerAdminSupport => new("admin.only.ownerAdminSupport");

            public static global::AlteTor.Localization.Msgs.Msg Nobody => new("admin.only.nobody");
        }

        /// <summary>
        /// Limit entries take no values. The 7 in UpTo7DaysForContent and Within7Days is part of
        /// the key itself, so changing that period needs new keys as well as new text.
        /// </summary>
        public static class Limit
        {
            public static global::AlteTor.Localization.Msgs.Msg WithLinkedFeedback => new("admin.limit.withLinkedFeedback");

            public static global::AlteTor.Localization.Msgs.Msg UnderLiveGrant => new("admin.limit.underLiveGrant");

            public static global::AlteTor.Localization.Msgs.Msg PersonalDataMasked => new("admin.limit.personalDataMasked");

            public static global::AlteTor.Localization.Msgs.Msg UpTo7DaysForContent => new("admin.limit.upTo7DaysForContent");

            public static global::AlteTor.Localization.Msgs.Msg Within7Days => new("admin.limit.within7Days");

            public static global::AlteTor.Localization.Msgs.Msg OneCompanyAtATime => new("admin.limit.oneCompanyAtATime");

            public static global::AlteTor.Localization.Msgs.Msg AccountFeedbackOnly => new("admin.limit.accountFeedbackOnly");

            public static global::AlteTor.Localization.Msgs.Msg ModerationMetrics => new("admin.limit.moderationMetrics");

            public static global::AlteTor.Localization.Msgs.Msg ServerAndSupportMetrics => new("admin.limit.serverAndSupportMetrics");

            public static global::AlteTor.Localization.Msgs.Msg OwnActions => new("admin.limit.ownActions");
        }

        public static class Home
        {
            public static global::AlteTor.Localization.Msgs.Msg Title => new("admin.home.title");

            public static global::AlteTor.Localization.Msgs.Msg About => new("admin.home.about");

            /// <summary>
            /// role arrives as a string, not as a Role message. A Role entry must be rendered to
            /// text before it is passed in.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg SignedInAs(string role) => new("admin.home.signedInAs", new SingleArgs<MsgArg>(new MsgArg("role", role)));

            public static global::AlteTor.Localization.Msgs.Msg TwoFactorOn => new("admin.home.twoFactorOn");

            public static global::AlteTor.Localization.Msgs.Msg LockNow => new("admin.home.lockNow");

            public static global::AlteTor.Localization.Msgs.Msg Permissions => new("admin.home.permissions");

            public static global::AlteTor.Localization.Msgs.Msg Allowed => new("admin.home.allowed");

            public static global::AlteTor.Localization.Msgs.Msg Limited => new("admin.home.limited");

            public static global::AlteTor.Localization.Msgs.Msg Alerts => new("admin.home.alerts");

            public static global::AlteTor.Localization.Msgs.Msg Queues => new("admin.home.queues");

            public static global::AlteTor.Localization.Msgs.Msg Numbers => new("admin.home.numbers");

            public static global::AlteTor.Localization.Msgs.Msg Unavailable => new("admin.home.unavailable");

            public static global::AlteTor.Localization.Msgs.Msg AuditChain => new("admin.home.auditChain");

            public static global::AlteTor.Localization.Msgs.Msg Grants => new("admin.home.grants");

            public static global::AlteTor.Localization.Msgs.Msg GrantsNone => new("admin.home.grantsNone");

            /// <summary>
            /// count is a double, so integer counts widen implicitly. Beyond 2^53 they lose
            /// exactness: 9007199254740993 becomes 9007199254740992. Nothing here switches to
            /// GrantsNone when count is 0, so picking between the two is up to the caller.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg GrantsLive(double count, global::System.DateTimeOffset at) => new("admin.home.grantsLive", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("count", count), new MsgArg("at", at) }));

            public static global::AlteTor.Localization.Msgs.Msg FeedbackNew => new("admin.home.feedbackNew");

            public static global::AlteTor.Localization.Msgs.Msg FeedbackNone => new("admin.home.feedbackNone");

            /// <summary>
            /// FeedbackCount(0) is still accepted. Nothing here redirects zero to FeedbackNone, and
            /// the same holds for the other Count entries.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg FeedbackCount(double count) => new("admin.home.feedbackCount", new SingleArgs<MsgArg>(new MsgArg("count", count)));

            public static global::AlteTor.Localization.Msgs.Msg Summary => new("admin.home.summary");

            public static global::AlteTor.Localization.Msgs.Msg SummaryNone => new("admin.home.summaryNone");

            public static global::AlteTor.Localization.Msgs.Msg Online => new("admin.home.online");

            public static global::AlteTor.Localization.Msgs.Msg OnlineCount(double count) => new("admin.home.onlineCount", new SingleArgs<MsgArg>(new MsgArg("count", count)));

            public static global::AlteTor.Localization.Msgs.Msg Signups => new("admin.home.signups");

            public static global::AlteTor.Localization.Msgs.Msg SignupsCount(double count) => new("admin.home.signupsCount", new SingleArgs<MsgArg>(new MsgArg("count", count)));

            public static global::AlteTor.Localization.Msgs.Msg RequiredVersion => new("admin.home.requiredVersion");

            public static global::AlteTor.Localization.Msgs.Msg RequiredNone => new("admin.home.requiredNone");

            /// <summary>
            /// version passes through as a string in whatever format the caller gives.
            /// RequiredPending adds the instant in "at".
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg RequiredIs(string version) => new("admin.home.requiredIs", new SingleArgs<MsgArg>(new MsgArg("version", version)));

            public static global::AlteTor.Localization.Msgs.Msg RequiredPending(string version, global::System.DateTimeOffset at) => new("admin.home.requiredPending", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("version", version), new MsgArg("at", at) }));

            public static global::AlteTor.Localization.Msgs.Msg Reconciliation => new("admin.home.reconciliation");

            /// <summary>
            /// Each reconciliation state is its own key. The alert carries a count, the clean state
            /// a time, and ReconciliationNone nothing.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg ReconciliationAlert(double count) => new("admin.home.reconciliationAlert", new SingleArgs<MsgArg>(new MsgArg("count", count)));

            public static global::AlteTor.Localization.Msgs.Msg ReconciliationClean(global::System.DateTimeOffset at) => new("admin.home.reconciliationClean", new SingleArgs<MsgArg>(new MsgArg("at", at)));

            public static global::AlteTor.Localization.Msgs.Msg ReconciliationNone => new("admin.home.reconciliationNone");

            public static global::AlteTor.Localization.Msgs.Msg RuleOnePerson => new("admin.home.ruleOnePerson");

            public static global::AlteTor.Localization.Msgs.Msg RuleTwoPeople => new("admin.home.ruleTwoPeople");

            /// <summary>
            /// Unknown and UnknownValue share the "kind" name. UnknownValue adds "value" as the
            /// second entry of its array.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg Unknown(string kind) => new("admin.home.unknown", new SingleArgs<MsgArg>(new MsgArg("kind", kind)));

            public static global::AlteTor.Localization.Msgs.Msg UnknownValue(string kind, string value) => new("admin.home.unknownValue", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("kind", kind), new MsgArg("value", value) }));

            public static global::AlteTor.Localization.Msgs.Msg Open => new("admin.home.open");

            public static global::AlteTor.Localization.Msgs.Msg RefundRequests => new("admin.home.refundRequests");

            public static global::AlteTor.Localization.Msgs.Msg RefundRequestsNone => new("admin.home.refundRequestsNone");

            /// <summary>
            /// The array holds count first and at second, each under its own name.
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg RefundRequestsCount(double count, global::System.DateTimeOffset at) => new("admin.home.refundRequestsCount", new ReadOnlyArrayWrapper<MsgArg>(new MsgArg[] { new MsgArg("count", count), new MsgArg("at", at) }));

            public static global::AlteTor.Localization.Msgs.Msg Unapplied => new("admin.home.unapplied");

            public static global::AlteTor.Localization.Msgs.Msg UnappliedNone => new("admin.home.unappliedNone");
        }

        public static partial class Permission
        {
            /// <summary>
            /// Permission entries take no values, and each read builds a fresh Msg. Key segments
            /// mirror member names, e.g. AccountsRevealPersonalData gives
            /// "admin.permission.accountsRevealPersonalData".
            /// </summary>
            public static global::AlteTor.Localization.Msgs.Msg WorldGodView => new("admin.permission.worldGodView");

            public static global::AlteTor.Localization.Msgs.Msg WorldViewAs => new("admin.permission.worldViewAs");

            public static global::AlteTor.Localization.Msgs.Msg SecretDataGrant => new("admin.permission.secretDataGrant");

            public static global::AlteTor.Localization.Msgs.Msg SecretDataRead => new("admin.permission.secretDataRead");

            public static global::AlteTor.Localization.Msgs.Msg AccountsRead => new("admin.permission.accountsRead");

            public static global::AlteTor.Localization.Msgs.Msg AccountsRevealPersonalData => new("admin.permission.accountsRevealPersonalData");

            public static global::AlteTor.Localization.Msgs.Msg AccountsSuspend => new("admin.permission.accountsSuspend");

            public static global::AlteTor.Localization.Msgs.Msg AccountsBan => new("admin.permission.accountsBan");

            public static global::AlteTor.Localization.Msgs.Msg AccountsForceRename => new("admin.permission.accountsForceRename");

            public static global::AlteTor.Localization.Msgs.Msg PremiumManual => new("admin.permission.premiumManual");

            public static global::AlteTor.Localization.Msgs.Msg PaymentsRead => new("admin.permission.paymentsRead");
        }
    }
}
