using System;

namespace AlteTor.Localization;

/// <summary>
/// The catalogue. Every string the game or backend prints reaches the player through a `Msg` defined
/// here.
///
/// Stay shallow: `L.<Surface>.<Name>` up to three groups, because the key is the path joined with
/// dots.
/// </summary>
public static partial class L
{
    /// <summary>Staff console wordings.</summary>
    public static partial class Admin
    {
        /// <summary>
        /// The role catalogue's labels, by stable key rather than by the display wording, which a
        /// translator may change.
        /// </summary>
        public static partial class Permission
        {
            /// <summary>Refund a completed payment.</summary>
            public static Msg PaymentsRefund => new("admin.permission.paymentsRefund");
            /// <summary>Review a second refund of a payment.</summary>
            public static Msg PaymentsReviewSecondRefund => new("admin.permission.paymentsReviewSecondRefund");
            /// <summary>Look through the credit ledger.</summary>
            public static Msg LedgerRead => new("admin.permission.ledgerRead");
            /// <summary>Check the ledger.</summary>
            public static Msg LedgerCheck => new("admin.permission.ledgerCheck");
            /// <summary>Correct a ledger row.</summary>
            public static Msg LedgerCorrect => new("admin.permission.ledgerCorrect");
            /// <summary>Hand out items.</summary>
            public static Msg ItemsGrant => new("admin.permission.itemsGrant");
            /// <summary>Freeze or unfreeze a person's account.</summary>
            public static Msg FreezesManage => new("admin.permission.freezesManage");
            /// <summary>Publish the transparency report.</summary>
            public static Msg TransparencyPublish => new("admin.permission.transparencyPublish");
            /// <summary>Prepare the game data.</summary>
            public static Msg DataPrepare => new("admin.permission.dataPrepare");
            /// <summary>Publish game data.</summary>
            public static Msg DataPublish => new("admin.permission.dataPublish");
            /// <summary>Look at moderation cases.</summary>
            public static Msg ModerationRead => new("admin.permission.moderationRead");
            /// <summary>Act on moderation cases.</summary>
            public static Msg ModerationAct => new("admin.permission.moderationAct");
            /// <summary>Manage names.</summary>
            public static Msg NamesManage => new("admin.permission.namesManage");
            /// <summary>Moderate a channel.</summary>
            public static Msg ChannelsModerate => new("admin.permission.channelsModerate");
            /// <summary>Read feedback.</summary>
            public static Msg FeedbackRead => new("admin.permission.feedbackRead");
            /// <summary>Triage feedback.</summary>
            public static Msg FeedbackTriage => new("admin.permission.feedbackTriage");
            /// <summary>Open a GitHub issue from feedback.</summary>
            public static Msg FeedbackGithubIssue => new("admin.permission.feedbackGithubIssue");
            /// <summary>Manage releases.</summary>
            public static Msg ReleasesManage => new("admin.permission.releasesManage");
            /// <summary>Manage announcements.</summary>
            public static Msg AnnouncementsManage => new("admin.permission.announcementsManage");
            /// <summary>Manage maintenance windows.</summary>
            public static Msg MaintenanceManage => new("admin.permission.maintenanceManage");
            /// <summary>Manage the roadmap.</summary>
            public static Msg RoadmapManage => new("admin.permission.roadmapManage");
            /// <summary>Decide approval queue entries.</summary>
            public static Msg ApprovalsDecide => new("admin.permission.approvalsDecide");
            /// <summary>Read the dashboard metrics.</summary>
            public static Msg MetricsRead => new("admin.permission.metricsRead");
            /// <summary>Manage staff and roles.</summary>
            public static Msg StaffManage => new("admin.permission.staffManage");
            /// <summary>Read the audit log.</summary>
            public static Msg AuditRead => new("admin.permission.auditRead");
            /// <summary>Manage script access tokens.</summary>
            public static Msg ScriptTokensManage => new("admin.permission.scriptTokensManage");
        }

        /// <summary>
        /// The console's confirmation for an irreversible action.
        /// </summary>
        public static class Heavy
        {
            /// <summary>The reason field.</summary>
            public static Msg Reason => new("admin.heavy.reason");
            /// <summary>Its hint.</summary>
            public static Msg ReasonHint(double min) => new("admin.heavy.reasonHint", [new MsgArg("min", min)]);
            /// <summary>The link row.</summary>
            public static Msg Link => new("admin.heavy.link");
            /// <summary>Its hint.</summary>
            public static Msg LinkHint => new("admin.heavy.linkHint");
            /// <summary>A link that is required.</summary>
            public static Msg LinkRequired => new("admin.heavy.linkRequired");
            /// <summary>A missing link.</summary>
            public static Msg LinkMissing => new("admin.heavy.linkMissing");

            /// <summary>The effect line.</summary>
            public static Msg Effect => new("admin.heavy.effect");
            /// <summary>What the action is about.</summary>
            public static Msg Target(string target) => new("admin.heavy.target", [new MsgArg("target", target)]);
            /// <summary>The action's code field's label.</summary>
            public static Msg Code => new("admin.heavy.code");
            /// <summary>Its hint.</summary>
            public static Msg CodeEvery => new("admin.heavy.codeEvery");
            /// <summary>A code outside its window.</summary>
            public static Msg CodeWindow => new("admin.heavy.codeWindow");

            /// <summary>A reason shorter than the minimum.</summary>
            public static Msg ReasonShort(double min) => new("admin.heavy.reasonShort", [new MsgArg("min", min)]);
            /// <summary>A reason past the maximum.</summary>
            public static Msg ReasonLong(double max) => new("admin.heavy.reasonLong", [new MsgArg("max", max)]);
            /// <summary>A confirmation that does not name the target.</summary>
            public static Msg TargetMismatch(string target) => new("admin.heavy.targetMismatch", [new MsgArg("target", target)]);
            /// <summary>An action's code left out.</summary>
            public static Msg CodeMissing => new("admin.heavy.codeMissing");
        }

        /// <summary>
        /// The audit console.
        /// </summary>
        public static class Audit
        {
            /// <summary>The heading.</summary>
            public static Msg Title => new("admin.audit.title");
            /// <summary>What the screen is for.</summary>
            public static Msg About => new("admin.audit.about");
            /// <summary>An intact chain, checked at `at`.</summary>
            public static Msg ChainIntact(DateTimeOffset at) => new("admin.audit.chainIntact", [new MsgArg("at", at)]);
            /// <summary>An intact chain with no anchor to compare against.</summary>
            public static Msg ChainIntactNoAnchor => new("admin.audit.chainIntactNoAnchor");
            /// <summary>A broken chain, from record `id`.</summary>
            public static Msg ChainBroken(double id) => new("admin.audit.chainBroken", [new MsgArg("id", id)]);
            /// <summary>No verdict yet.</summary>
            public static Msg ChainUnchecked => new("admin.audit.chainUnchecked");
            /// <summary>When the chain was last checked.</summary>
            public static Msg CheckedAt(DateTimeOffset at) => new("admin.audit.checkedAt", [new MsgArg("at", at)]);
            /// <summary>The actor column's heading.</summary>
            public static Msg Actor => new("admin.audit.actor");
            /// <summary>The action column's heading.</summary>
            public static Msg Action => new("admin.audit.action");
            /// <summary>The target column's heading.</summary>
            public static Msg Target => new("admin.audit.target");
            /// <summary>Range bound, from.</summary>
            public static Msg From => new("admin.audit.from");
            /// <summary>Range bound, to.</summary>
            public static Msg To => new("admin.audit.to");
            /// <summary>Free text box.</summary>
            public static Msg Words => new("admin.audit.words");
            /// <summary>A range bound that did not parse.</summary>
            public static Msg BadDate => new("admin.audit.badDate");
            /// <summary>
            /// The audit and feedback screens each have their own Apply and Empty keys, so the two
            /// can be translated apart.
            /// </summary>
            public static Msg Apply => new("admin.audit.apply");
            /// <summary>
            /// This resets the audit filters.
            /// </summary>
            public static Msg Clear => new("admin.audit.clear");
            /// <summary>Export.</summary>
            public static Msg Export => new("admin.audit.export");
            /// <summary>The saved document's name.</summary>
            public static Msg Exported(string file) => new("admin.audit.exported", [new MsgArg("file", file)]);
            /// <summary>
            /// This is the empty state of the audit list.
            /// </summary>
            public static Msg Empty => new("admin.audit.empty");
            /// <summary>
            /// This loads further audit records.
            /// </summary>
            public static Msg LoadMore => new("admin.audit.loadMore");

            /// <summary>A record with no actor.</summary>
            public static Msg System => new("admin.audit.system");
            /// <summary>A line of the overview. Date, who, what.</summary>
            public static Msg Line(DateTimeOffset at, string who, string action) => new("admin.audit.line", [new MsgArg("at", at), new MsgArg("who", who), new MsgArg("action", action)]);

            /// <summary>A record's timestamp.</summary>
            public static Msg Universe(DateTimeOffset at) => new("admin.audit.universe", [new MsgArg("at", at)]);
            /// <summary>A record's reason.</summary>
            public static Msg Reason(string reason) => new("admin.audit.reason", [new MsgArg("reason", reason)]);
            /// <summary>A record opened on an appeal or a support ticket.</summary>
            public static Msg CaseRef(string caseRef) => new("admin.audit.caseRef", [new MsgArg("caseRef", caseRef)]);
            /// <summary>Which session and which build wrote the record.</summary>
            public static Msg Origin(string session, string version) => new("admin.audit.origin", [new MsgArg("session", session), new MsgArg("version", version)]);
            /// <summary>The tamper evidence, shown rather than buried.</summary>
            public static Msg Hash(double id, string hash) => new("admin.audit.hash", [new MsgArg("id", id), new MsgArg("hash", hash)]);

            /// <summary>How an attempt ended.</summary>
            public static class Result
            {
                /// <summary>It happened.</summary>
                public static Msg Succeeded => new("admin.audit.result.succeeded");
                /// <summary>The gate said no.</summary>
                public static Msg Refused => new("admin.audit.result.refused");
                /// <summary>It could not be done.</summary>
                public static Msg Failed => new("admin.audit.result.failed");
            }
        }

        /// <summary>
        /// Team management.
        /// </summary>
        public static class Staff
        {
            /// <summary>The heading.</summary>
            public static Msg Title => new("admin.staff.title");
            /// <summary>What the screen is for.</summary>
            public static Msg About => new("admin.staff.about");
            /// <summary>The invite button.</summary>
            public static Msg Invite => new("admin.staff.invite");
            /// <summary>The invite dialog's address field.</summary>
            public static Msg Email => new("admin.staff.email");
            /// <summary>The role field.</summary>
            public static Msg Role => new("admin.staff.role");
            /// <summary>The invitation's language.</summary>
            public static Msg Language => new("admin.staff.language");
            /// <summary>Invite confirmation's heading.</summary>
            public static Msg InviteTitle => new("admin.staff.inviteTitle");
            /// <summary>Its effect line.</summary>
            public static Msg InviteEffect(string email, string role) => new("admin.staff.inviteEffect", [new MsgArg("email", email), new MsgArg("role", role)]);
            /// <summary>The action target.</summary>
            public static Msg InviteAction(string email) => new("admin.staff.inviteAction", [new MsgArg("email", email)]);

            /// <summary>`email` + `role`.</summary>
            public static Msg Member(string email, string role) => new("admin.staff.member", [new MsgArg("email", email), new MsgArg("role", role)]);
            /// <summary>Two-factor sign-in is on.</summary>
            public static Msg TwoFactorOn => new("admin.staff.twoFactorOn");
            /// <summary>Two-factor sign-in is off.</summary>
            public static Msg TwoFactorOff => new("admin.staff.twoFactorOff");
            /// <summary>
            /// LastSignIn takes a non-nullable DateTimeOffset, so an account with no sign-in uses
            /// NeverSignedIn below instead.
            /// </summary>
            public static Msg LastSignIn(DateTimeOffset at) => new("admin.staff.lastSignIn", [new MsgArg("at", at)]);
            /// <summary>
            /// This is the fallback for LastSignIn when there is no time to fill in.
            /// </summary>
            public static Msg NeverSignedIn => new("admin.staff.neverSignedIn");
            /// <summary>
            /// This is the button that opens the role change confirmation.
            /// </summary>
            public static Msg ChangeRole => new("admin.staff.changeRole");
            /// <summary>
            /// This is the heading of the role change confirmation.
            /// </summary>
            public static Msg ChangeRoleTitle => new("admin.staff.changeRoleTitle");
            /// <summary>
            /// The effect line names both roles, `from` and `to`, so the confirmation shows what is
            /// lost as well as what is granted. The matching action line below takes only `email`
            /// and `to`.
            /// </summary>
            public static Msg ChangeRoleEffect(string email, string from, string to) => new("admin.staff.changeRoleEffect", [new MsgArg("email", email), new MsgArg("from", from), new MsgArg("to", to)]);
            /// <summary>
            /// This is the action target for the role change, with the same Title, Effect and
            /// Action shape as the invite above and the deactivate pair below. The key stays a
            /// literal string, so renaming this member does not rename the key.
            /// </summary>
            public static Msg ChangeRoleAction(string email, string to) => new("admin.staff.changeRoleAction", [new MsgArg("email", email), new MsgArg("to", to)]);
            /// <summary>Deactivate an account.</summary>
            public static Msg Deactivate => new("admin.staff.deactivate");
            /// <summary>
            /// This is the heading of the deactivate confirmation.
            /// </summary>
            public static Msg DeactivateTitle => new("admin.staff.deactivateTitle");
            /// <summary>
            /// The effect line names the account by email.
            /// </summary>
            public static Msg DeactivateEffect(string email) => new("admin.staff.deactivateEffect", [new MsgArg("email", email)]);
            /// <summary>
            /// This is the action target for deactivation, by email.
            /// </summary>
            public static Msg DeactivateAction(string email) => new("admin.staff.deactivateAction", [new MsgArg("email", email)]);
            /// <summary>The sessions heading.</summary>
            public static Msg Sessions => new("admin.staff.sessions");
            /// <summary>
            /// This is the empty state of the sessions list.
            /// </summary>
            public static Msg NoSessions => new("admin.staff.noSessions");
            /// <summary>`agent` + `at`.</summary>
            public static Msg Session(string agent, DateTimeOffset at) => new("admin.staff.session", [new MsgArg("agent", agent), new MsgArg("at", at)]);
            /// <summary>The User-Agent did not parse into a known agent.</summary>
            public static Msg UnknownAgent => new("admin.staff.unknownAgent");
            /// <summary>
            /// This ends one listed session.
            /// </summary>
            public static Msg End => new("admin.staff.end");
            /// <summary>
            /// This ends every listed session.
            /// </summary>
            public static Msg EndAll => new("admin.staff.endAll");
            /// <summary>The script tokens heading.</summary>
            public static Msg Tokens => new("admin.staff.tokens");
            /// <summary>
            /// This is the empty state of the script tokens list.
            /// </summary>
            public static Msg NoTokens => new("admin.staff.noTokens");
            /// <summary>`name` + `scopes`.</summary>
            public static Msg Token(string name, string scopes) => new("admin.staff.token", [new MsgArg("name", name), new MsgArg("scopes", scopes)]);
            /// <summary>
            /// Revoking a token moves it to TokenState.Revoked.
            /// </summary>
            public static Msg Revoke => new("admin.staff.revoke");
            /// <summary>
            /// This leaves the staff detail.
            /// </summary>
            public static Msg Back => new("admin.staff.back");

            /// <summary>Where a staff account is in its own life.</summary>
            public static class Status
            {
                /// <summary>Invited, not yet active.</summary>
                public static Msg Invited => new("admin.staff.status.invited");
                /// <summary>
                /// Active account status.
                /// </summary>
                public static Msg Active => new("admin.staff.status.active");
                /// <summary>
                /// Deactivated account status, reached through Deactivate.
                /// </summary>
                public static Msg Deactivated => new("admin.staff.status.deactivated");
            }

            /// <summary>Where a script token stands.</summary>
            public static class TokenState
            {
                /// <summary>Alive until.</summary>
                public static Msg Valid(DateTimeOffset at) => new("admin.staff.tokenState.valid", [new MsgArg("at", at)]);
                /// <summary>
                /// Expired and Revoked take no date, unlike Valid above, which fills in the time
                /// the token lasts until.
                /// </summary>
                public static Msg Expired => new("admin.staff.tokenState.expired");
                /// <summary>
                /// This state is reached through the Revoke button in the token list.
                /// </summary>
                public static Msg Revoked => new("admin.staff.tokenState.revoked");
            }
        }

        /// <summary>
        /// Triage. The admin side of the player feedback loop: inbox, detail, triage, reply, issue.
        /// </summary>
        public static class Feedback
        {
            /// <summary>The inbox's heading.</summary>
            public static Msg Title => new("admin.feedback.title");
            /// <summary>What the inbox is for.</summary>
            public static Msg About => new("admin.feedback.about");
            /// <summary>Filters row's label.</summary>
            public static Msg Filters => new("admin.feedback.filters");
            /// <summary>Filter summary when some filter is set; counts the filters.</summary>
            public static Msg FiltersOn(double count) => new("admin.feedback.filtersOn", [new MsgArg("count", count)]);
            /// <summary>The filters' reset.</summary>
            public static Msg ClearFilters => new("admin.feedback.clearFilters");
            /// <summary>Kind filter's label.</summary>
            public static Msg Kind => new("admin.feedback.kind");
            /// <summary>Status filter's label.</summary>
            public static Msg Status => new("admin.feedback.status");
            /// <summary>
            /// This is the unset choice of the Kind filter.
            /// </summary>
            public static Msg AnyKind => new("admin.feedback.anyKind");
            /// <summary>
            /// This is the unset choice of the Status filter.
            /// </summary>
            public static Msg AnyStatus => new("admin.feedback.anyStatus");
            /// <summary>The submitter's game build.</summary>
            public static Msg GameVersion => new("admin.feedback.gameVersion");
            /// <summary>OS filter.</summary>
            public static Msg Os => new("admin.feedback.os");
            /// <summary>GPU vendor filter.</summary>
            public static Msg GpuVendor => new("admin.feedback.gpuVendor");
            /// <summary>Start of the receive window.</summary>
            public static Msg From => new("admin.feedback.from");
            /// <summary>End of the receive window.</summary>
            public static Msg To => new("admin.feedback.to");
            /// <summary>Whether the report carries images.</summary>
            public static Msg Images => new("admin.feedback.images");
            /// <summary>
            /// Images filter, any: the unset choice of a three-way filter.
            /// </summary>
            public static Msg ImagesAny => new("admin.feedback.imagesAny");
            /// <summary>
            /// Images filter, only reports with images.
            /// </summary>
            public static Msg ImagesWith => new("admin.feedback.imagesWith");
            /// <summary>
            /// Images filter, only reports without images.
            /// </summary>
            public static Msg ImagesWithout => new("admin.feedback.imagesWithout");
            /// <summary>Checkbox: only reports nobody has opened.</summary>
            public static Msg UnreadOnly => new("admin.feedback.unreadOnly");
            /// <summary>Tag filter's label.</summary>
            public static Msg Tag => new("admin.feedback.tag");
            /// <summary>Assignee filter's label.</summary>
            public static Msg Assignee => new("admin.feedback.assignee");
            /// <summary>
            /// Anyone and Nobody are two distinct choices of the assignee filter, next to
            /// AssigneeId for one specific staff account.
            /// </summary>
            public static Msg AssigneeAnyone => new("admin.feedback.assigneeAnyone");
            /// <summary>
            /// Nobody is a separate choice from Anyone, so the two never share a wording.
            /// </summary>
            public static Msg AssigneeNobody => new("admin.feedback.assigneeNobody");
            /// <summary>A specific staff account, by id.</summary>
            public static Msg AssigneeId => new("admin.feedback.assigneeId");
            /// <summary>The filter field's hint: the exact id.</summary>
            public static Msg AccountId => new("admin.feedback.accountId");
            /// <summary>
            /// This applies the feedback filters, with a separate key from `admin.audit.apply`.
            /// </summary>
            public static Msg Apply => new("admin.feedback.apply");
            /// <summary>The filtered list came back empty.</summary>
            public static Msg Empty => new("admin.feedback.empty");
            /// <summary>
            /// This loads further feedback rows.
            /// </summary>
            public static Msg LoadMore => new("admin.feedback.loadMore");
            /// <summary>First load is on its way.</summary>
            public static Msg Loading => new("admin.feedback.loading");
            /// <summary>A failed load, with its reason.</summary>
            public static Msg Failed(string reason) => new("admin.feedback.failed", [new MsgArg("reason", reason)]);
            /// <summary>
            /// This retries after Failed.
            /// </summary>
            public static Msg Retry => new("admin.feedback.retry");
            /// <summary>Unread count.</summary>
            public static Msg Unread(double count) => new("admin.feedback.unread", [new MsgArg("count", count)]);
            /// <summary>How many images one report carries.</summary>
            public static Msg ImageCount(double count) => new("admin.feedback.imageCount", [new MsgArg("count", count)]);
            /// <summary>The row's open affordance.</summary>
            public static Msg Pick => new("admin.feedback.pick");
            /// <summary>The status the player sees.</summary>
            public static Msg PlayerSees(string status) => new("admin.feedback.playerSees", [new MsgArg("status", status)]);
            /// <summary>Who sent it.</summary>
            public static Msg Sender => new("admin.feedback.sender");
            /// <summary>A signed-in sender's account id.</summary>
            public static Msg Account(string id) => new("admin.feedback.account", [new MsgArg("id", id)]);
            /// <summary>
            /// This is the sender wording when there is no account id for Account(id) above.
            /// </summary>
            public static Msg BeforeSignIn => new("admin.feedback.beforeSignIn");
            /// <summary>Whether the report can be answered by email.</summary>
            public static Msg WithReplyEmail => new("admin.feedback.withReplyEmail");
            /// <summary>
            /// This is the counterpart of WithReplyEmail.
            /// </summary>
            public static Msg WithoutReplyEmail => new("admin.feedback.withoutReplyEmail");
            /// <summary>The report's full text.</summary>
            public static Msg Description => new("admin.feedback.description");
            /// <summary>The attached images' heading.</summary>
            public static Msg ImagesTitle => new("admin.feedback.imagesTitle");
            /// <summary>
            /// This enlarges an attached image.
            /// </summary>
            public static Msg Zoom => new("admin.feedback.zoom");
            /// <summary>The technical details section.</summary>
            public static Msg Technical => new("admin.feedback.technical");
            /// <summary>The submitted log.</summary>
            public static Msg Log => new("admin.feedback.log");
            /// <summary>
            /// This is the heading for the recent errors in the technical section.
            /// </summary>
            public static Msg RecentErrors => new("admin.feedback.recentErrors");
            /// <summary>
            /// This is the empty state of the submitted log.
            /// </summary>
            public static Msg NoLog => new("admin.feedback.noLog");
            /// <summary>The detail's history section.</summary>
            public static Msg Timeline => new("admin.feedback.timeline");
            /// <summary>One status change in the history.</summary>
            public static Msg EventStatus(string status) => new("admin.feedback.eventStatus", [new MsgArg("status", status)]);
            /// <summary>A status row that carries a reply.</summary>
            public static Msg EventReply => new("admin.feedback.eventReply");
            /// <summary>A comment row.</summary>
            public static Msg EventComment => new("admin.feedback.eventComment");
            /// <summary>Other reports from the same sender.</summary>
            public static Msg Others => new("admin.feedback.others");
            /// <summary>
            /// This is the empty state of Others.
            /// </summary>
            public static Msg NoOthers => new("admin.feedback.noOthers");

            /// <summary>Internal status wordings.</summary>
            public static class Internal
            {
                /// <summary>
                /// These are the internal statuses the console has words for. Any other status
                /// shows as Unknown at the end of this class.
                /// </summary>
                public static Msg New => new("admin.feedback.internal.new");
                public static Msg Triaged => new("admin.feedback.internal.triaged");
                public static Msg WaitingForInfo => new("admin.feedback.internal.waitingForInfo");
                public static Msg Planned => new("admin.feedback.internal.planned");
                public static Msg Fixed => new("admin.feedback.internal.fixed");
                public static Msg WontFix => new("admin.feedback.internal.wontFix");
                /// <summary>
                /// The internal Duplicate status goes with Triage.DuplicateOf, which names the
                /// original report.
                /// </summary>
                public static Msg Duplicate => new("admin.feedback.internal.duplicate");
                public static Msg CannotReproduce => new("admin.feedback.internal.cannotReproduce");
                /// <summary>A status the build does not know.</summary>
                public static Msg Unknown => new("admin.feedback.internal.unknown");
            }

            /// <summary>Where in the world the report was made.</summary>
            public static class Place
            {
                /// <summary>The detail's location section title.</summary>
                public static Msg Title => new("admin.feedback.place.title");
                /// <summary>Opens the place in the game.</summary>
                public static Msg Open => new("admin.feedback.place.open");
                /// <summary>
                /// This is the hint under the open place action.
                /// </summary>
                public static Msg OpenHint => new("admin.feedback.place.openHint");
                /// <summary>A places file that could not be read.</summary>
                public static Msg Unreadable => new("admin.feedback.place.unreadable");
                /// <summary>Entries skipped.</summary>
                public static Msg Skipped(double count) => new("admin.feedback.place.skipped", [new MsgArg("count", count)]);

                /// <summary>One band's label in the picker.</summary>
                public static Msg Band(string id) => new("admin.feedback.place.band", [new MsgArg("id", id)]);

                /// <summary>The close affordance.</summary>
                public static Msg Close => new("admin.feedback.place.close");
                /// <summary>God view.</summary>
                public static Msg GodView => new("admin.feedback.place.godView");
                /// <summary>God view, queued.</summary>
                public static Msg GodViewLater => new("admin.feedback.place.godViewLater");

                /// <summary>View as the player.</summary>
                public static Msg ViewAs => new("admin.feedback.place.viewAs");
                /// <summary>Queued, the same pattern as <see cref="GodViewLater"/>.</summary>
                public static Msg ViewAsLater => new("admin.feedback.place.viewAsLater");
            }

            /// <summary>The detail view's triage controls.</summary>
            public static class Triage
            {
                /// <summary>
                /// This is the heading of the triage controls.
                /// </summary>
                public static Msg Title => new("admin.feedback.triage.title");
                /// <summary>The internal note label; the submitter never sees it.</summary>
                public static Msg Note => new("admin.feedback.triage.note");
                /// <summary>
                /// This is the hint under the internal note.
                /// </summary>
                public static Msg NoteHint => new("admin.feedback.triage.noteHint");
                /// <summary>
                /// This is the triage tags field.
                /// </summary>
                public static Msg Tags => new("admin.feedback.triage.tags");
                /// <summary>
                /// This is the hint under the tags field.
                /// </summary>
                public static Msg TagsHint => new("admin.feedback.triage.tagsHint");
                /// <summary>
                /// This field names the original report for a duplicate.
                /// </summary>
                public static Msg DuplicateOf => new("admin.feedback.triage.duplicateOf");
                /// <summary>
                /// This is the assignee field in triage.
                /// </summary>
                public static Msg Assignee => new("admin.feedback.triage.assignee");
                /// <summary>
                /// This is the hint under the assignee field.
                /// </summary>
                public static Msg AssigneeHint => new("admin.feedback.triage.assigneeHint");
                /// <summary>
                /// This assigns the report to the signed-in staff account.
                /// </summary>
                public static Msg AssignToMe => new("admin.feedback.triage.assignToMe");
                /// <summary>
                /// This saves the triage changes.
                /// </summary>
                public static Msg Save => new("admin.feedback.triage.save");
                /// <summary>
                /// This is the confirmation after saving triage.
                /// </summary>
                public static Msg Saved => new("admin.feedback.triage.saved");
                /// <summary>
                /// This explains why a duplicate needs its original.
                /// </summary>
                public static Msg DuplicateReason => new("admin.feedback.triage.duplicateReason");
                /// <summary>The issue* keys are the server's refusal words, read back here.</summary>
                public static Msg IssueNoteRequired => new("admin.feedback.triage.issueNoteRequired");
                /// <summary>
                /// These are server refusal words like IssueNoteRequired above. The key names the
                /// refusal, and the wording is left to the translation.
                /// </summary>
                public static Msg IssueNoteNotAllowed => new("admin.feedback.triage.issueNoteNotAllowed");
                /// <summary>
                /// Server refusal: the internal note is too long.
                /// </summary>
                public static Msg IssueNoteTooLong => new("admin.feedback.triage.issueNoteTooLong");
                /// <summary>
                /// Server refusal: too many tags.
                /// </summary>
                public static Msg IssueTooManyTags => new("admin.feedback.triage.issueTooManyTags");
                /// <summary>
                /// Server refusal: a tag that is not accepted.
                /// </summary>
                public static Msg IssueBadTag => new("admin.feedback.triage.issueBadTag");
                /// <summary>
                /// This is the refusal for a report marked as a duplicate with no original given.
                /// It pairs with the DuplicateOf field.
                /// </summary>
                public static Msg IssueOriginalRequired => new("admin.feedback.triage.issueOriginalRequired");
                /// <summary>
                /// This is the refusal for a duplicate that names itself as its own original.
                /// </summary>
                public static Msg IssueOriginalIsItself => new("admin.feedback.triage.issueOriginalIsItself");
            }

            /// <summary>The reply composer's strings.</summary>
            public static class Reply
            {
                /// <summary>
                /// This is the composer's heading. The reply keys live under
                /// `admin.feedback.reply`, apart from the triage keys.
                /// </summary>
                public static Msg Title => new("admin.feedback.reply.title");
                /// <summary>
                /// This is the reply text field's label.
                /// </summary>
                public static Msg Label => new("admin.feedback.reply.label");
                /// <summary>
                /// This is the hint under the reply text field.
                /// </summary>
                public static Msg Hint => new("admin.feedback.reply.hint");
                /// <summary>
                /// This is the heading of the template list.
                /// </summary>
                public static Msg Templates => new("admin.feedback.reply.templates");
                /// <summary>
                /// This is the empty state of the template list.
                /// </summary>
                public static Msg NoTemplates => new("admin.feedback.reply.noTemplates");
                /// <summary>
                /// This button puts the chosen template into the reply.
                /// </summary>
                public static Msg UseTemplate => new("admin.feedback.reply.useTemplate");
                /// <summary>A reply still carrying a placeholder.</summary>
                public static Msg PlaceholderLeft(string version) => new("admin.feedback.reply.placeholderLeft", [new MsgArg("version", version)]);
                /// <summary>
                /// This is the send button, not the confirmation after sending, which is Sent.
                /// </summary>
                public static Msg Send => new("admin.feedback.reply.send");
                /// <summary>
                /// This is the confirmation after a reply went out.
                /// </summary>
                public static Msg Sent => new("admin.feedback.reply.sent");
                /// <summary>
                /// These three are the template list's editing actions.
                /// </summary>
                public static Msg NewTemplate => new("admin.feedback.reply.newTemplate");
                /// <summary>
                /// This opens a template for editing.
                /// </summary>
                public static Msg EditTemplate => new("admin.feedback.reply.editTemplate");
                /// <summary>
                /// This removes a template.
                /// </summary>
                public static Msg DeleteTemplate => new("admin.feedback.reply.deleteTemplate");
                /// <summary>
                /// Each reply template keeps its title and text once per language, En and Pt, as
                /// four separate fields with four keys.
                /// </summary>
                public static Msg TemplateTitleEn => new("admin.feedback.reply.templateTitleEn");
                /// <summary>
                /// This is the Pt title field, paired with TemplateTitleEn.
                /// </summary>
                public static Msg TemplateTitlePt => new("admin.feedback.reply.templateTitlePt");
                /// <summary>
                /// This is the En text field.
                /// </summary>
                public static Msg TemplateTextEn => new("admin.feedback.reply.templateTextEn");
                /// <summary>
                /// This is the Pt text field, paired with TemplateTextEn.
                /// </summary>
                public static Msg TemplateTextPt => new("admin.feedback.reply.templateTextPt");
                /// <summary>The template editor's placeholder hint.</summary>
                public static Msg TemplateHint(string version) => new("admin.feedback.reply.templateHint", [new MsgArg("version", version)]);
                /// <summary>
                /// This button saves the template editor.
                /// </summary>
                public static Msg SaveTemplate => new("admin.feedback.reply.saveTemplate");
                /// <summary>
                /// This leaves the template editor without saving.
                /// </summary>
                public static Msg Cancel => new("admin.feedback.reply.cancel");
            }

            /// <summary>GitHub issue creation.</summary>
            public static class Issue
            {
                /// <summary>
                /// This is the heading of the issue section.
                /// </summary>
                public static Msg Title => new("admin.feedback.issue.title");
                /// <summary>The detail view's action when no issue was created yet.</summary>
                public static Msg Create => new("admin.feedback.issue.create");
                /// <summary>The detail view's action once an issue exists.</summary>
                public static Msg Open(string number) => new("admin.feedback.issue.open", [new MsgArg("number", number)]);
                /// <summary>An issue request in flight has no known result yet.</summary>
                public static Msg Pending => new("admin.feedback.issue.pending");
                /// <summary>
                /// The reason is filled in as text.
                /// </summary>
                public static Msg Failed(string reason) => new("admin.feedback.issue.failed", [new MsgArg("reason", reason)]);
                /// <summary>
                /// This retries after Failed.
                /// </summary>
                public static Msg Retry => new("admin.feedback.issue.retry");
                /// <summary>This host is not wired for issue creation at all.</summary>
                public static Msg Off => new("admin.feedback.issue.off");
                /// <summary>Labels the issue preview on the detail view.</summary>
                public static Msg PreviewHint => new("admin.feedback.issue.previewHint");
                /// <summary>The title the issue will carry.</summary>
                public static Msg IssueTitle => new("admin.feedback.issue.issueTitle");
                /// <summary>
                /// This is the body the issue will carry, paired with IssueTitle.
                /// </summary>
                public static Msg IssueBody => new("admin.feedback.issue.issueBody");
                /// <summary>
                /// This confirms issue creation.
                /// </summary>
                public static Msg Confirm => new("admin.feedback.issue.confirm");
                /// <summary>
                /// This drops issue creation.
                /// </summary>
                public static Msg Cancel => new("admin.feedback.issue.cancel");
            }
        }

        /// <summary>
        /// The game data console: bundles are prepared, checked, compared and published.
        /// </summary>
        public static partial class Data
        {
            /// <summary>The heading.</summary>
            public static Msg Title => new("admin.data.title");
            /// <summary>What the console is, in one line.</summary>
            public static Msg About => new("admin.data.about");
            /// <summary>
            /// This is the heading of the bundle list.
            /// </summary>
            public static Msg ListTitle => new("admin.data.listTitle");
            /// <summary>
            /// This is the empty state of the bundle list.
            /// </summary>
            public static Msg Empty => new("admin.data.empty");
            /// <summary>
            /// One bundle per line: hash, time and commit.
            /// </summary>
            public static Msg BundleLine(string hash, DateTimeOffset at, string commit) => new("admin.data.bundleLine", [new MsgArg("hash", hash), new MsgArg("at", at), new MsgArg("commit", commit)]);
            /// <summary>Reveal button's label.</summary>
            public static Msg Show => new("admin.data.show");
            /// <summary>
            /// `minutes` is a double, so an int such as 90 converts implicitly and a fraction
            /// passes through as it is. The unit is minutes only because the caller supplies
            /// minutes; nothing here converts.
            /// </summary>
            public static Msg ScheduledIn(double minutes) => new("admin.data.scheduledIn", [new MsgArg("minutes", minutes)]);
            /// <summary>
            /// This is the report heading, naming the bundle by hash.
            /// </summary>
            public static Msg ReportTitle(string hash) => new("admin.data.reportTitle", [new MsgArg("hash", hash)]);
            /// <summary>Severity's own vocabulary.</summary>
            public static Msg Blocking => new("admin.data.blocking");
            /// <summary>
            /// Informational is the non-blocking severity, paired with Blocking.
            /// </summary>
            public static Msg Informational => new("admin.data.informational");
            /// <summary>Validator status row.</summary>
            public static Msg RowPassed => new("admin.data.rowPassed");
            /// <summary>
            /// Only the failed row takes a count. The passed, reported and not-run rows are fixed
            /// wordings with no arguments.
            /// </summary>
            public static Msg RowFailed(double count) => new("admin.data.rowFailed", [new MsgArg("count", count)]);
            /// <summary>
            /// Reported validator row, without a count.
            /// </summary>
            public static Msg RowReported => new("admin.data.rowReported");
            /// <summary>
            /// Validator row for a check that did not run.
            /// </summary>
            public static Msg RowNotRun => new("admin.data.rowNotRun");
            /// <summary>
            /// This is the heading of the cost table.
            /// </summary>
            public static Msg CostTitle => new("admin.data.costTitle");
            /// <summary>
            /// This is the header row of the cost table.
            /// </summary>
            public static Msg CostHeader => new("admin.data.costHeader");
            /// <summary>One item's cost line.</summary>
            public static Msg CostRow(string item, string name, double op, double tec, double mwh, double raw) => new("admin.data.costRow", [new MsgArg("item", item), new MsgArg("name", name), new MsgArg("op", op), new MsgArg("tec", tec), new MsgArg("mwh", mwh), new MsgArg("raw", raw)]);
            /// <summary>
            /// This is the empty state of the cost table.
            /// </summary>
            public static Msg CostEmpty => new("admin.data.costEmpty");
            /// <summary>
            /// This is the heading of the diff.
            /// </summary>
            public static Msg DiffTitle => new("admin.data.diffTitle");
            /// <summary>
            /// This line names the bundle, by hash, that the diff compares against.
            /// </summary>
            public static Msg DiffAgainst(string hash) => new("admin.data.diffAgainst", [new MsgArg("hash", hash)]);
            /// <summary>
            /// This is shown instead of DiffAgainst when there is no bundle to compare against.
            /// </summary>
            public static Msg DiffAgainstNone => new("admin.data.diffAgainstNone");
            /// <summary>The summary line's own add/remove/change counts, rendered before the per-record diff itself.</summary>
            public static Msg DiffSummary(double added, double removed, double changed) => new("admin.data.diffSummary", [new MsgArg("added", added), new MsgArg("removed", removed), new MsgArg("changed", changed)]);
            /// <summary>
            /// This is shown when the comparison finds no differences at all.
            /// </summary>
            public static Msg DiffNone => new("admin.data.diffNone");
            /// <summary>One before/after line.</summary>
            public static Msg DiffChange(string kind, string file, string path, string before, string after) => new("admin.data.diffChange", [new MsgArg("kind", kind), new MsgArg("file", file), new MsgArg("path", path), new MsgArg("before", before), new MsgArg("after", after)]);
            /// <summary>
            /// `count` is the number of change lines the diff leaves unlisted after the DiffChange
            /// rows. It is a double like every other count in this catalogue.
            /// </summary>
            public static Msg DiffMore(double count) => new("admin.data.diffMore", [new MsgArg("count", count)]);
            /// <summary>
            /// This is the lead time field's label, in minutes.
            /// </summary>
            public static Msg LeadMinutes => new("admin.data.leadMinutes");
            /// <summary>
            /// This opens the publish confirmation.
            /// </summary>
            public static Msg Publish => new("admin.data.publish");
            /// <summary>
            /// This is the heading of the publish confirmation.
            /// </summary>
            public static Msg PublishTitle => new("admin.data.publishTitle");
            /// <summary>
            /// The effect line for the publish confirmation pairs the bundle hash with the lead
            /// time in minutes, the same unit as ScheduledIn and LeadTooSoon.
            /// </summary>
            public static Msg PublishEffect(string hash, double minutes) => new("admin.data.publishEffect", [new MsgArg("hash", hash), new MsgArg("minutes", minutes)]);
            /// <summary>The action target.</summary>
            public static Msg PublishAction(string hash) => new("admin.data.publishAction", [new MsgArg("hash", hash)]);
            /// <summary>
            /// This opens the cancel confirmation.
            /// </summary>
            public static Msg Cancel => new("admin.data.cancel");
            /// <summary>
            /// This is the heading of the cancel confirmation.
            /// </summary>
            public static Msg CancelTitle => new("admin.data.cancelTitle");
            /// <summary>
            /// The effect line names the bundle by hash.
            /// </summary>
            public static Msg CancelEffect(string hash) => new("admin.data.cancelEffect", [new MsgArg("hash", hash)]);
            /// <summary>
            /// This is the action target for the cancel, by hash.
            /// </summary>
            public static Msg CancelAction(string hash) => new("admin.data.cancelAction", [new MsgArg("hash", hash)]);

            /// <summary>A publish blocked by failed validators, as named by the server.</summary>
            public static Msg BlockedByValidators(string validators) => new("admin.data.blockedByValidators", [new MsgArg("validators", validators)]);
            /// <summary>
            /// Publish refusal: the bundle is already the active one.
            /// </summary>
            public static Msg AlreadyActive => new("admin.data.alreadyActive");
            /// <summary>
            /// Publish refusal: the bundle is already scheduled.
            /// </summary>
            public static Msg AlreadyScheduled => new("admin.data.alreadyScheduled");
            /// <summary>
            /// Publish refusal: another bundle holds the schedule.
            /// </summary>
            public static Msg OtherScheduled => new("admin.data.otherScheduled");
            /// <summary>
            /// Refusal when the bundle's state has no known meaning.
            /// </summary>
            public static Msg UnknownState => new("admin.data.unknownState");
            /// <summary>
            /// Refusal when the schedule cannot be worked out for lack of a clock reading.
            /// </summary>
            public static Msg ClockUnknown => new("admin.data.clockUnknown");
            /// <summary>
            /// Cancel refusal: there is nothing scheduled to cancel.
            /// </summary>
            public static Msg NotScheduled => new("admin.data.notScheduled");
            /// <summary>
            /// This is the refusal when the lead time is too short. `minutes` carries the limit to
            /// quote, in the same unit as LeadMinutes.
            /// </summary>
            public static Msg LeadTooSoon(double minutes) => new("admin.data.leadTooSoon", [new MsgArg("minutes", minutes)]);

            /// <summary>The publish action's optional notice and its hint.</summary>
            public static Msg Announce => new("admin.data.announce");
            /// <summary>
            /// This is the hint under Announce.
            /// </summary>
            public static Msg AnnounceHint => new("admin.data.announceHint");
            /// <summary>
            /// This is the later option for the publish action.
            /// </summary>
            public static Msg Later => new("admin.data.later");

            /// <summary>A bundle's state.</summary>
            public static partial class State
            {
                /// <summary>
                /// These are the bundle states. The class is partial, so each new state needs its
                /// own `admin.data.state.*` key.
                /// </summary>
                public static Msg Draft => new("admin.data.state.draft");
                /// <summary>
                /// Gated sits between Draft and Scheduled in the order these are listed.
                /// </summary>
                public static Msg Gated => new("admin.data.state.gated");
                /// <summary>
                /// Scheduled goes with ScheduledIn and the Cancel confirmation.
                /// </summary>
                public static Msg Scheduled => new("admin.data.state.scheduled");
                /// <summary>
                /// Active goes with the AlreadyActive refusal.
                /// </summary>
                public static Msg Active => new("admin.data.state.active");
            }
        }
    }
}
