/*
 * Builds message descriptors for the user interface. Each property or method returns a new Msg
 * that pairs a dotted key with either null or a list of named MsgArg values, and it formats no
 * text itself. The nested static classes mirror the key's dotted segments, so L.Auth.Login.Title
 * yields "auth.login.title". Errors.ForCode is the one piece of logic: it turns an upper-case
 * error code string into the matching Errors descriptor and falls back to Unknown. There is no
 * shared state, and calls can come in any order.
 */
namespace AlteTor.Localization;

public static partial class L
{
    /// <summary>
    /// Keys here start with "app.", and the nested Channel class adds a further "app.channel."
    /// segment. Moving a member to a different nested class changes its key, because the key string
    /// is written out by hand in each member and not derived from the class.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// An expression-bodied property containing new runs on every read, so each access builds a
        /// separate Msg and none is cached. Members without placeholders pass null as the argument
        /// list, not an empty list.
        /// </summary>
        public static Msg Name => new Msg("app.name", null);
        /// <summary>
        /// The caller's string goes in unchanged under the argument name "version", which matches
        /// the parameter name. For example, Version(v) records key "app.version" with one argument,
        /// version = v. Nothing here checks v for null or empty.
        /// </summary>
        public static Msg Version(string version) => new Msg("app.version", [new MsgArg("version", version)]);

        /// <summary>
        /// Three fixed labels under "app.channel.". No member here picks one of them from a value,
        /// so the caller must choose the property directly.
        /// </summary>
        public static class Channel
        {
            public static Msg Development => new Msg("app.channel.development", null);
            public static Msg Beta => new Msg("app.channel.beta", null);
            public static Msg Production => new Msg("app.channel.production", null);

        }

    }

    /// <summary>
    /// Shared labels under "common.". The key segment keeps the property's camel case, so SignOut
    /// maps to "common.signOut" and ReportProblem maps to "common.reportProblem", not to lower-case
    /// or dashed forms.
    /// </summary>
    public static class Common
    {
        public static Msg Loading => new Msg("common.loading", null);
        public static Msg Retry => new Msg("common.retry", null);
        public static Msg Back => new Msg("common.back", null);
        public static Msg SignOut => new Msg("common.signOut", null);
        /// <summary>
        /// Two values are carried in one two-element list, while single-value messages carry a one-element list.
        /// Both values are strings the caller has already prepared, for example an action label and
        /// a key combination. They are named "action" and "shortcut" in that order.
        /// </summary>
        public static Msg WithShortcut(string action, string shortcut) => new Msg("common.withShortcut", [new MsgArg("action", action), new MsgArg("shortcut", shortcut)]);
        /// <summary>
        /// Common.Close and Bootstrap.Close are separate keys, "common.close" and
        /// "bootstrap.close". Each can therefore carry its own wording even though the property
        /// names match, and swapping one for the other changes the text looked up.
        /// </summary>
        public static Msg Close => new Msg("common.close", null);
        public static Msg ReportProblem => new Msg("common.reportProblem", null);

    }

    /// <summary>
    /// Neither member takes an argument, so the locale being described is not part of the
    /// descriptor. Only the key "locale.label" or "locale.name" is recorded.
    /// </summary>
    public static class Locale
    {
        public static Msg Label => new Msg("locale.label", null);
        public static Msg Name => new Msg("locale.name", null);

    }

    /// <summary>
    /// Keys under "firstRun.". FirstRun.Continue and Auth.Enrol.Continue look alike in code but are
    /// distinct keys, "firstRun.continue" and "auth.enrol.continue".
    /// </summary>
    public static class FirstRun
    {
        public static Msg ChooseLanguage => new Msg("firstRun.chooseLanguage", null);
        public static Msg ChangeLater => new Msg("firstRun.changeLater", null);
        public static Msg Continue => new Msg("firstRun.continue", null);

    }

    /// <summary>
    /// Boot and Bootstrap are separate classes with separate prefixes, "boot." and "bootstrap.". If
    /// you reach for the wrong class, you get a different key, not a compile error, whenever both
    /// have a property of the same name.
    /// </summary>
    public static class Boot
    {
        public static Msg CheckingUpdates => new Msg("boot.checkingUpdates", null);
        public static Msg RestoringSession => new Msg("boot.restoringSession", null);
        public static Msg SessionUnavailable => new Msg("boot.sessionUnavailable", null);
        public static Msg ContinueSignedOut => new Msg("boot.continueSignedOut", null);

    }

    /// <summary>
    /// Every member of Bootstrap is argument-free. Its Damaged has no name argument, unlike
    /// Installer.Damaged.
    /// </summary>
    public static class Bootstrap
    {
        public static Msg CloseGame => new Msg("bootstrap.closeGame", null);
        public static Msg KeepWaiting => new Msg("bootstrap.keepWaiting", null);
        public static Msg Wait => new Msg("bootstrap.wait", null);
        public static Msg Later => new Msg("bootstrap.later", null);
        public static Msg Damaged => new Msg("bootstrap.damaged", null);
        public static Msg CannotStart => new Msg("bootstrap.cannotStart", null);
        /// <summary>
        /// OpenDownloadPageQuestion and OpenDownloadPage are two distinct keys.
        /// Update.Overlay.DownloadPage is a third, "update.overlay.downloadPage", so the three are
        /// not interchangeable.
        /// </summary>
        public static Msg OpenDownloadPageQuestion => new Msg("bootstrap.openDownloadPageQuestion", null);
        public static Msg OpenDownloadPage => new Msg("bootstrap.openDownloadPage", null);
        public static Msg Close => new Msg("bootstrap.close", null);

    }

    /// <summary>
    /// Five of the seven members take a name and store it under the argument name "name".
    /// AnswerPrompt and AnswerYes take no argument and pass null.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Each call builds a one-element argument list. Installed(n) gives key
        /// "installer.installed" with name = n, and the next four methods reuse the argument name
        /// "name", so one placeholder name serves all five keys.
        /// </summary>
        public static Msg Installed(string name) => new Msg("installer.installed", [new MsgArg("name", name)]);
        public static Msg Uninstalled(string name) => new Msg("installer.uninstalled", [new MsgArg("name", name)]);
        public static Msg RemoveData(string name) => new Msg("installer.removeData", [new MsgArg("name", name)]);
        public static Msg Unsupported(string name) => new Msg("installer.unsupported", [new MsgArg("name", name)]);
        /// <summary>
        /// This one carries the name, while Bootstrap.Damaged carries nothing. Choosing the other
        /// class changes both the key and whether an argument is present.
        /// </summary>
        public static Msg Damaged(string name) => new Msg("installer.damaged", [new MsgArg("name", name)]);
        public static Msg AnswerPrompt => new Msg("installer.answerPrompt", null);
        public static Msg AnswerYes => new Msg("installer.answerYes", null);

    }

    /// <summary>
    /// Field labels sit directly under "auth.", and each screen gets a nested class that adds a
    /// second segment, such as "auth.login." or "auth.verify.". Auth.Register the class is not
    /// Login.Register the property, and Auth.Login the class is not Register.Login the property.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// Email, Password, ConfirmPassword, Code and AccessCode are plain labels. An actual email
        /// address enters a descriptor only through methods that take one, such as Verify.Subtitle
        /// and Reset.Subtitle.
        /// </summary>
        public static Msg Email => new Msg("auth.email", null);
        public static Msg Password => new Msg("auth.password", null);
        public static Msg ConfirmPassword => new Msg("auth.confirmPassword", null);
        public static Msg Code => new Msg("auth.code", null);
        /// <summary>
        /// AccessCode is distinct from Code. Its related messages are Register.AccessCodeHint,
        /// Validation.AccessCodeRequired and Errors.AuthInvalidAccessCode, each under its own
        /// prefix.
        /// </summary>
        public static Msg AccessCode => new Msg("auth.accessCode", null);

        /// <summary>
        /// Keys under "auth.login.". None of them take arguments.
        /// </summary>
        public static class Login
        {
            public static Msg Title => new Msg("auth.login.title", null);
            public static Msg Subtitle => new Msg("auth.login.subtitle", null);
            public static Msg Submit => new Msg("auth.login.submit", null);
            public static Msg ForgotPassword => new Msg("auth.login.forgotPassword", null);
            public static Msg NoAccount => new Msg("auth.login.noAccount", null);
            /// <summary>
            /// From code inside Login, the simple name Register resolves to this property, because
            /// member lookup searches the innermost type first. Elsewhere in Auth, the same name
            /// means the nested Register class.
            /// </summary>
            public static Msg Register => new Msg("auth.login.register", null);

        }

        /// <summary>
        /// Keys under "auth.register.". PasswordHint is the only member that carries a value.
        /// </summary>
        public static class Register
        {
            public static Msg Title => new Msg("auth.register.title", null);
            public static Msg Subtitle => new Msg("auth.register.subtitle", null);
            /// <summary>
            /// min is a double, so an int such as 8 converts implicitly and is stored as 8.0 under
            /// "min". Turning the number into text is not done here. Validation.PasswordLength also
            /// uses the argument name "min".
            /// </summary>
            public static Msg PasswordHint(double min) => new Msg("auth.register.passwordHint", [new MsgArg("min", min)]);
            public static Msg AccessCodeHint => new Msg("auth.register.accessCodeHint", null);
            public static Msg AcceptTerms => new Msg("auth.register.acceptTerms", null);
            public static Msg AgeNote => new Msg("auth.register.ageNote", null);
            public static Msg TermsLink => new Msg("auth.register.termsLink", null);
            public static Msg PrivacyLink => new Msg("auth.register.privacyLink", null);
            public static Msg Submit => new Msg("auth.register.submit", null);
            public static Msg HaveAccount => new Msg("auth.register.haveAccount", null);
            /// <summary>
            /// From code inside Register, the simple name Login resolves to this property and not
            /// to the Auth.Login class. Referring to the class from there needs the qualified name
            /// Auth.Login.
            /// </summary>
            public static Msg Login => new Msg("auth.register.login", null);

        }

        /// <summary>
        /// Keys under "auth.verify.". Subtitle, SubtitleNoCode and ResendIn carry arguments, and
        /// the rest pass null.
        /// </summary>
        public static class Verify
        {
            public static Msg Title => new Msg("auth.verify.title", null);
            /// <summary>
            /// Subtitle and SubtitleNoCode both store the address under the argument name "email".
            /// Which of the two keys is used is left to the caller, since nothing here decides
            /// between them.
            /// </summary>
            public static Msg Subtitle(string email) => new Msg("auth.verify.subtitle", [new MsgArg("email", email)]);
            public static Msg SubtitleNoCode(string email) => new Msg("auth.verify.subtitleNoCode", [new MsgArg("email", email)]);
            public static Msg Submit => new Msg("auth.verify.submit", null);
            public static Msg Resend => new Msg("auth.verify.resend", null);
            /// <summary>
            /// seconds is stored as given. For example, ResendIn(30) records seconds = 30.0 under
            /// key "auth.verify.resendIn". Each call captures only the value passed at that moment,
            /// so a changing countdown needs a fresh call for each new value.
            /// </summary>
            public static Msg ResendIn(double seconds) => new Msg("auth.verify.resendIn", [new MsgArg("seconds", seconds)]);
            public static Msg Resent => new Msg("auth.verify.resent", null);
            public static Msg UseAnotherEmail => new Msg("auth.verify.useAnotherEmail", null);

        }

        /// <summary>
        /// Keys under "auth.forgot.". All are argument-free.
        /// </summary>
        public static class Forgot
        {
            public static Msg Title => new Msg("auth.forgot.title", null);
            public static Msg Subtitle => new Msg("auth.forgot.subtitle", null);
            public static Msg Submit => new Msg("auth.forgot.submit", null);
            /// <summary>
            /// BackToLogin is a separate key from Register.Login and the Login screen's labels, so
            /// its wording can differ.
            /// </summary>
            public static Msg BackToLogin => new Msg("auth.forgot.backToLogin", null);

        }

        /// <summary>
        /// Keys under "auth.reset.". Only Subtitle takes an argument.
        /// </summary>
        public static class Reset
        {
            public static Msg Title => new Msg("auth.reset.title", null);
            /// <summary>
            /// Uses the same argument name "email" as Verify.Subtitle but the key
            /// "auth.reset.subtitle". A caller switching between the two screens must pick the
            /// class and not just the method name.
            /// </summary>
            public static Msg Subtitle(string email) => new Msg("auth.reset.subtitle", [new MsgArg("email", email)]);
            /// <summary>
            /// NewPassword is a label key of its own, "auth.reset.newPassword", separate from the
            /// general Auth.Password label.
            /// </summary>
            public static Msg NewPassword => new Msg("auth.reset.newPassword", null);
            public static Msg Submit => new Msg("auth.reset.submit", null);
            public static Msg Success => new Msg("auth.reset.success", null);

        }

        /// <summary>
        /// Two fixed notices with no arguments. Errors has related codes such as
        /// AuthInvalidRefreshToken and AuthRefreshTokenReused, but nothing in this file links those
        /// codes to these notices.
        /// </summary>
        public static class Notice
        {
            public static Msg SessionExpired => new Msg("auth.notice.sessionExpired", null);
            public static Msg SessionEndedForSecurity => new Msg("auth.notice.sessionEndedForSecurity", null);

        }

        /// <summary>
        /// Keys under "auth.twoFactor.". All are argument-free, including the two subtitles for the
        /// normal and recovery paths.
        /// </summary>
        public static class TwoFactor
        {
            public static Msg Title => new Msg("auth.twoFactor.title", null);
            public static Msg Subtitle => new Msg("auth.twoFactor.subtitle", null);
            public static Msg RecoverySubtitle => new Msg("auth.twoFactor.recoverySubtitle", null);
            /// <summary>
            /// RecoveryCode lives under "auth.twoFactor.", distinct from Auth.Code at the "auth."
            /// level.
            /// </summary>
            public static Msg RecoveryCode => new Msg("auth.twoFactor.recoveryCode", null);
            public static Msg UseRecovery => new Msg("auth.twoFactor.useRecovery", null);
            public static Msg UseApp => new Msg("auth.twoFactor.useApp", null);
            public static Msg Submit => new Msg("auth.twoFactor.submit", null);

        }

        /// <summary>
        /// The class name and the key segment "auth.enrol." both use the single-l spelling, as does
        /// Errors.TotpEnrolmentRequired. A search for the double-l spelling will not find any of
        /// them.
        /// </summary>
        public static class Enrol
        {
            public static Msg Title => new Msg("auth.enrol.title", null);
            public static Msg Intro => new Msg("auth.enrol.intro", null);
            public static Msg Continue => new Msg("auth.enrol.continue", null);
            public static Msg Scan => new Msg("auth.enrol.scan", null);
            /// <summary>
            /// Qr and Key are fixed labels only. Neither the image nor the key text is an argument
            /// to any member here, so the secret itself never enters a descriptor.
            /// </summary>
            public static Msg Qr => new Msg("auth.enrol.qr", null);
            public static Msg Key => new Msg("auth.enrol.key", null);
            public static Msg CopyKey => new Msg("auth.enrol.copyKey", null);
            public static Msg Copied => new Msg("auth.enrol.copied", null);
            public static Msg TurnOn => new Msg("auth.enrol.turnOn", null);
            /// <summary>
            /// CodesTitle, CodesIntro and CopyCodes keep "codes" inside the final key name, as in
            /// "auth.enrol.codesTitle". It is not a further dotted segment, so there is no nested
            /// Codes class.
            /// </summary>
            public static Msg CodesTitle => new Msg("auth.enrol.codesTitle", null);
            public static Msg CodesIntro => new Msg("auth.enrol.codesIntro", null);
            public static Msg CopyCodes => new Msg("auth.enrol.copyCodes", null);
            public static Msg Done => new Msg("auth.enrol.done", null);

        }

    }

    /// <summary>
    /// Keys under "validation." in camel case, unlike Errors, whose keys end in upper-case
    /// underscore codes. Only PasswordLength carries arguments.
    /// </summary>
    public static class Validation
    {
        public static Msg EmailInvalid => new Msg("validation.emailInvalid", null);
        /// <summary>
        /// The only member here with two arguments, stored in order min then max, both as doubles.
        /// PasswordLength(8, 64) records min = 8.0 and max = 64.0 under key
        /// "validation.passwordLength"; the values are passed through as given.
        /// </summary>
        public static Msg PasswordLength(double min, double max) => new Msg("validation.passwordLength", [new MsgArg("min", min), new MsgArg("max", max)]);
        public static Msg PasswordMismatch => new Msg("validation.passwordMismatch", null);
        public static Msg CodeInvalid => new Msg("validation.codeInvalid", null);
        public static Msg AccessCodeRequired => new Msg("validation.accessCodeRequired", null);
        public static Msg TermsRequired => new Msg("validation.termsRequired", null);
        public static Msg PasswordRequired => new Msg("validation.passwordRequired", null);

    }

    /// <summary>
    /// Each property's key is "errors." followed by the same upper-case code string that ForCode
    /// matches. Adding a code therefore takes both a property and a case, or ForCode will return
    /// Unknown for it.
    /// </summary>
    public static class Errors
    {
        /// <summary>
        /// Its key is "errors.VALIDATION_FAILED". It has no link to the Validation class, whose
        /// camel-case keys start with "validation.".
        /// </summary>
        public static Msg ValidationFailed => new Msg("errors.VALIDATION_FAILED", null);
        public static Msg Unauthorized => new Msg("errors.UNAUTHORIZED", null);
        public static Msg Forbidden => new Msg("errors.FORBIDDEN", null);
        public static Msg NotFound => new Msg("errors.NOT_FOUND", null);
        public static Msg Conflict => new Msg("errors.CONFLICT", null);
        public static Msg PayloadTooLarge => new Msg("errors.PAYLOAD_TOO_LARGE", null);
        public static Msg RateLimited => new Msg("errors.RATE_LIMITED", null);
        public static Msg InternalError => new Msg("errors.INTERNAL_ERROR", null);
        public static Msg ClientOutdated => new Msg("errors.CLIENT_OUTDATED", null);
        public static Msg UniversePaused => new Msg("errors.UNIVERSE_PAUSED", null);
        public static Msg UniverseAlreadyPaused => new Msg("errors.UNIVERSE_ALREADY_PAUSED", null);
        public static Msg UniverseNotPaused => new Msg("errors.UNIVERSE_NOT_PAUSED", null);
        public static Msg MaintenanceAlreadyScheduled => new Msg("errors.MAINTENANCE_ALREADY_SCHEDULED", null);
        public static Msg MaintenanceWindowChanged => new Msg("errors.MAINTENANCE_WINDOW_CHANGED", null);
        public static Msg IdempotencyKeyReused => new Msg("errors.IDEMPOTENCY_KEY_REUSED", null);
        public static Msg ApprovalRequired => new Msg("errors.APPROVAL_REQUIRED", null);
        public static Msg ApprovalNotPending => new Msg("errors.APPROVAL_NOT_PENDING", null);
        public static Msg ApprovalOwnAction => new Msg("errors.APPROVAL_OWN_ACTION", null);
        public static Msg ApprovalPreviewStale => new Msg("errors.APPROVAL_PREVIEW_STALE", null);
        public static Msg SecretDataGrantLimit => new Msg("errors.SECRET_DATA_GRANT_LIMIT", null);
        public static Msg SecretDataGrantLive => new Msg("errors.SECRET_DATA_GRANT_LIVE", null);
        public static Msg SecretDataGranteeInvalid => new Msg("errors.SECRET_DATA_GRANTEE_INVALID", null);
        public static Msg FeedbackGithubIssuesOff => new Msg("errors.FEEDBACK_GITHUB_ISSUES_OFF", null);
        public static Msg AnnouncementTranslationMissing => new Msg("errors.ANNOUNCEMENT_TRANSLATION_MISSING", null);
        public static Msg AnnouncementChanged => new Msg("errors.ANNOUNCEMENT_CHANGED", null);
        public static Msg InsufficientGoods => new Msg("errors.INSUFFICIENT_GOODS", null);
        public static Msg ContainerFull => new Msg("errors.CONTAINER_FULL", null);
        public static Msg StorageCategoryMismatch => new Msg("errors.STORAGE_CATEGORY_MISMATCH", null);
        public static Msg GoodsBound => new Msg("errors.GOODS_BOUND", null);
        public static Msg PlanLimitReached => new Msg("errors.PLAN_LIMIT_REACHED", null);
        public static Msg PremiumRequired => new Msg("errors.PREMIUM_REQUIRED", null);
        public static Msg PaymentsUnavailable => new Msg("errors.PAYMENTS_UNAVAILABLE", null);
        public static Msg SiteLinkInvalid => new Msg("errors.SITE_LINK_INVALID", null);
        public static Msg CompanyAlreadyExists => new Msg("errors.COMPANY_ALREADY_EXISTS", null);
        public static Msg CompanyNotFound => new Msg("errors.COMPANY_NOT_FOUND", null);
        public static Msg CompanyNameInvalid => new Msg("errors.COMPANY_NAME_INVALID", null);
        public static Msg CompanyNameTaken => new Msg("errors.COMPANY_NAME_TAKEN", null);
        public static Msg CompanyTickerTaken => new Msg("errors.COMPANY_TICKER_TAKEN", null);
        public static Msg CompanyBranchInvalid => new Msg("errors.COMPANY_BRANCH_INVALID", null);
        public static Msg CompanyBranchAlreadyChosen => new Msg("errors.COMPANY_BRANCH_ALREADY_CHOSEN", null);
        public static Msg RefundInReview => new Msg("errors.REFUND_IN_REVIEW", null);
        public static Msg AccountDeletionPending => new Msg("errors.ACCOUNT_DELETION_PENDING", null);
        public static Msg AccountDeletionNotFound => new Msg("errors.ACCOUNT_DELETION_NOT_FOUND", null);
        public static Msg ContractNotFound => new Msg("errors.CONTRACT_NOT_FOUND", null);
        public static Msg ContractTermsInvalid => new Msg("errors.CONTRACT_TERMS_INVALID", null);
        public static Msg ContractStateInvalid => new Msg("errors.CONTRACT_STATE_INVALID", null);
        public static Msg ContractPartyInvalid => new Msg("errors.CONTRACT_PARTY_INVALID", null);
        public static Msg ChannelNotFound => new Msg("errors.CHANNEL_NOT_FOUND", null);
        public static Msg MessageInvalid => new Msg("errors.MESSAGE_INVALID", null);
        public static Msg RecipientNotFound => new Msg("errors.RECIPIENT_NOT_FOUND", null);
        public static Msg GroupNameInvalid => new Msg("errors.GROUP_NAME_INVALID", null);
        public static Msg GroupFull => new Msg("errors.GROUP_FULL", null);
        public static Msg AuthEmailAlreadyRegistered => new Msg("errors.AUTH_EMAIL_ALREADY_REGISTERED", null);
        public static Msg AuthTermsNotAccepted => new Msg("errors.AUTH_TERMS_NOT_ACCEPTED", null);
        public static Msg AuthInvalidCredentials => new Msg("errors.AUTH_INVALID_CREDENTIALS", null);
        public static Msg AuthEmailNotVerified => new Msg("errors.AUTH_EMAIL_NOT_VERIFIED", null);
        public static Msg AuthEmailAlreadyVerified => new Msg("errors.AUTH_EMAIL_ALREADY_VERIFIED", null);
        public static Msg AuthInvalidCode => new Msg("errors.AUTH_INVALID_CODE", null);
        public static Msg AuthCodeExpired => new Msg("errors.AUTH_CODE_EXPIRED", null);
        public static Msg AuthTooManyCodeAttempts => new Msg("errors.AUTH_TOO_MANY_CODE_ATTEMPTS", null);
        public static Msg AuthCodeResendTooSoon => new Msg("errors.AUTH_CODE_RESEND_TOO_SOON", null);
        public static Msg AuthInvalidRefreshToken => new Msg("errors.AUTH_INVALID_REFRESH_TOKEN", null);
        public static Msg AuthRefreshTokenReused => new Msg("errors.AUTH_REFRESH_TOKEN_REUSED", null);
        public static Msg AuthInvalidAccessToken => new Msg("errors.AUTH_INVALID_ACCESS_TOKEN", null);
        public static Msg AuthInvalidAccessCode => new Msg("errors.AUTH_INVALID_ACCESS_CODE", null);
        public static Msg StaffPermissionRequired => new Msg("errors.STAFF_PERMISSION_REQUIRED", null);
        public static Msg TotpEnrolmentRequired => new Msg("errors.TOTP_ENROLMENT_REQUIRED", null);
        public static Msg TotpCodeRequired => new Msg("errors.TOTP_CODE_REQUIRED", null);
        public static Msg StepUpRequired => new Msg("errors.STEP_UP_REQUIRED", null);
        public static Msg TotpCodeInvalid => new Msg("errors.TOTP_CODE_INVALID", null);
        public static Msg TwoFactorUnavailable => new Msg("errors.TWO_FACTOR_UNAVAILABLE", null);
        public static Msg AuthAccountDeactivated => new Msg("errors.AUTH_ACCOUNT_DEACTIVATED", null);
        public static Msg StaffDeactivationRefused => new Msg("errors.STAFF_DEACTIVATION_REFUSED", null);
        public static Msg StaffRoleChangeRefused => new Msg("errors.STAFF_ROLE_CHANGE_REFUSED", null);
        public static Msg ScriptTokenExpired => new Msg("errors.SCRIPT_TOKEN_EXPIRED", null);
        public static Msg ScriptTokenRevoked => new Msg("errors.SCRIPT_TOKEN_REVOKED", null);
        public static Msg ScriptTokenScopeRequired => new Msg("errors.SCRIPT_TOKEN_SCOPE_REQUIRED", null);
        public static Msg ReleaseInvalidVersion => new Msg("errors.RELEASE_INVALID_VERSION", null);
        public static Msg ReleaseAlreadyExists => new Msg("errors.RELEASE_ALREADY_EXISTS", null);
        public static Msg ReleaseVersionNotNewer => new Msg("errors.RELEASE_VERSION_NOT_NEWER", null);
        public static Msg ReleaseArtifactsMissing => new Msg("errors.RELEASE_ARTIFACTS_MISSING", null);
        public static Msg ReleaseArtifactNotFound => new Msg("errors.RELEASE_ARTIFACT_NOT_FOUND", null);
        public static Msg ReleaseNotFound => new Msg("errors.RELEASE_NOT_FOUND", null);
        public static Msg ReleaseNotPending => new Msg("errors.RELEASE_NOT_PENDING", null);
        public static Msg RangeNotSatisfiable => new Msg("errors.RANGE_NOT_SATISFIABLE", null);
        /// <summary>
        /// NetworkError and Unknown sit in the same list as the other codes, and each has its own
        /// ForCode case.
        /// </summary>
        public static Msg NetworkError => new Msg("errors.NETWORK_ERROR", null);
        public static Msg Unknown => new Msg("errors.UNKNOWN", null);
        /// <summary>
        /// Looks up a descriptor by code using a string switch, which compares by ordinal,
        /// case-sensitive equality. ForCode("NOT_FOUND") returns NotFound with key
        /// "errors.NOT_FOUND". By contrast, "not_found", " NOT_FOUND" with a leading space, an
        /// empty string or null match no case and fall through to default. Every Errors property
        /// has exactly one case, and the cases come in the same order as the properties.
        /// </summary>
        public static Msg ForCode(string code)
        {
            // A null code is accepted. A string switch with no case null sends null to default, so
            // this returns Unknown instead of throwing.
            switch (code)
            {
                // Each case returns the property instead of building a Msg inline. The key text
                // therefore lives in one place, and the property and the case cannot drift apart
                // on it.
                case "VALIDATION_FAILED":
                    {
                        return ValidationFailed;
                    }
                case "UNAUTHORIZED":
                    {
                        return Unauthorized;
                    }
                case "FORBIDDEN":
                    {
                        return Forbidden;
                    }
                case "NOT_FOUND":
                    {
                        return NotFound;
                    }
                case "CONFLICT":
                    {
                        return Conflict;
                    }
                case "PAYLOAD_TOO_LARGE":
                    {
                        return PayloadTooLarge;
                    }
                case "RATE_LIMITED":
                    {
                        return RateLimited;
                    }
                case "INTERNAL_ERROR":
                    {
                        return InternalError;
                    }
                case "CLIENT_OUTDATED":
                    {
                        return ClientOutdated;
                    }
                case "UNIVERSE_PAUSED":
                    {
                        return UniversePaused;
                    }
                case "UNIVERSE_ALREADY_PAUSED":
                    {
                        return UniverseAlreadyPaused;
                    }
                case "UNIVERSE_NOT_PAUSED":
                    {
                        return UniverseNotPaused;
                    }
                case "MAINTENANCE_ALREADY_SCHEDULED":
                    {
                        return MaintenanceAlreadyScheduled;
                    }
                case "MAINTENANCE_WINDOW_CHANGED":
                    {
                        return MaintenanceWindowChanged;
                    }
                case "IDEMPOTENCY_KEY_REUSED":
                    {
                        return IdempotencyKeyReused;
                    }
                case "APPROVAL_REQUIRED":
                    {
                        return ApprovalRequired;
                    }
                case "APPROVAL_NOT_PENDING":
                    {
                        return ApprovalNotPending;
                    }
                case "APPROVAL_OWN_ACTION":
                    {
                        return ApprovalOwnAction;
                    }
                case "APPROVAL_PREVIEW_STALE":
                    {
                        return ApprovalPreviewStale;
                    }
                case "SECRET_DATA_GRANT_LIMIT":
                    {
                        return SecretDataGrantLimit;
                    }
                case "SECRET_DATA_GRANT_LIVE":
                    {
                        return SecretDataGrantLive;
                    }
                case "SECRET_DATA_GRANTEE_INVALID":
                    {
                        return SecretDataGranteeInvalid;
                    }
                case "FEEDBACK_GITHUB_ISSUES_OFF":
                    {
                        return FeedbackGithubIssuesOff;
                    }
                case "ANNOUNCEMENT_TRANSLATION_MISSING":
                    {
                        return AnnouncementTranslationMissing;
                    }
                case "ANNOUNCEMENT_CHANGED":
                    {
                        return AnnouncementChanged;
                    }
                case "INSUFFICIENT_GOODS":
                    {
                        return InsufficientGoods;
                    }
                case "CONTAINER_FULL":
                    {
                        return ContainerFull;
                    }
                case "STORAGE_CATEGORY_MISMATCH":
                    {
                        return StorageCategoryMismatch;
                    }
                case "GOODS_BOUND":
                    {
                        return GoodsBound;
                    }
                case "PLAN_LIMIT_REACHED":
                    {
                        return PlanLimitReached;
                    }
                case "PREMIUM_REQUIRED":
                    {
                        return PremiumRequired;
                    }
                case "PAYMENTS_UNAVAILABLE":
                    {
                        return PaymentsUnavailable;
                    }
                case "SITE_LINK_INVALID":
                    {
                        return SiteLinkInvalid;
                    }
                // The COMPANY_ codes form a run from here through COMPANY_BRANCH_ALREADY_CHOSEN.
                // Matching is on the whole string, so a shared prefix does not group them.
                case "COMPANY_ALREADY_EXISTS":
                    {
                        return CompanyAlreadyExists;
                    }
                case "COMPANY_NOT_FOUND":
                    {
                        return CompanyNotFound;
                    }
                case "COMPANY_NAME_INVALID":
                    {
                        return CompanyNameInvalid;
                    }
                case "COMPANY_NAME_TAKEN":
                    {
                        return CompanyNameTaken;
                    }
                case "COMPANY_TICKER_TAKEN":
                    {
                        return CompanyTickerTaken;
                    }
                case "COMPANY_BRANCH_INVALID":
                    {
                        return CompanyBranchInvalid;
                    }
                case "COMPANY_BRANCH_ALREADY_CHOSEN":
                    {
                        return CompanyBranchAlreadyChosen;
                    }
                case "REFUND_IN_REVIEW":
                    {
                        return RefundInReview;
                    }
                case "ACCOUNT_DELETION_PENDING":
                    {
                        return AccountDeletionPending;
                    }
                case "ACCOUNT_DELETION_NOT_FOUND":
                    {
                        return AccountDeletionNotFound;
                    }
                case "CONTRACT_NOT_FOUND":
                    {
                        return ContractNotFound;
                    }
                case "CONTRACT_TERMS_INVALID":
                    {
                        return ContractTermsInvalid;
                    }
                case "CONTRACT_STATE_INVALID":
                    {
                        return ContractStateInvalid;
                    }
                case "CONTRACT_PARTY_INVALID":
                    {
                        return ContractPartyInvalid;
                    }
                case "CHANNEL_NOT_FOUND":
                    {
                        return ChannelNotFound;
                    }
                case "MESSAGE_INVALID":
                    {
                        return MessageInvalid;
                    }
                case "RECIPIENT_NOT_FOUND":
                    {
                        return RecipientNotFound;
                    }
                case "GROUP_NAME_INVALID":
                    {
                        return GroupNameInvalid;
                    }
                case "GROUP_FULL":
                    {
                        return GroupFull;
                    }
                // The AUTH_ codes are matched individually as well. A code like AUTH_INVALID_CODE
                // returns AuthInvalidCode, which is distinct from Validation.CodeInvalid and from
                // TotpCodeInvalid.
                case "AUTH_EMAIL_ALREADY_REGISTERED":
                    {
                        return AuthEmailAlreadyRegistered;
                    }
                case "AUTH_TERMS_NOT_ACCEPTED":
                    {
                        return AuthTermsNotAccepted;
                    }
                case "AUTH_INVALID_CREDENTIALS":
                    {
                        return AuthInvalidCredentials;
                    }
                case "AUTH_EMAIL_NOT_VERIFIED":
                    {
                        return AuthEmailNotVerified;
                    }
                case "AUTH_EMAIL_ALREADY_VERIFIED":
                    {
                        return AuthEmailAlreadyVerified;
                    }
                case "AUTH_INVALID_CODE":
                    {
                        return AuthInvalidCode;
                    }
                case "AUTH_CODE_EXPIRED":
                    {
                        return AuthCodeExpired;
                    }
                case "AUTH_TOO_MANY_CODE_ATTEMPTS":
                    {
                        return AuthTooManyCodeAttempts;
                    }
                case "AUTH_CODE_RESEND_TOO_SOON":
                    {
                        return AuthCodeResendTooSoon;
                    }
                case "AUTH_INVALID_REFRESH_TOKEN":
                    {
                        return AuthInvalidRefreshToken;
                    }
                case "AUTH_REFRESH_TOKEN_REUSED":
                    {
                        return AuthRefreshTokenReused;
                    }
                case "AUTH_INVALID_ACCESS_TOKEN":
                    {
                        return AuthInvalidAccessToken;
                    }
                case "AUTH_INVALID_ACCESS_CODE":
                    {
                        return AuthInvalidAccessCode;
                    }
                case "STAFF_PERMISSION_REQUIRED":
                    {
                        return StaffPermissionRequired;
                    }
                case "TOTP_ENROLMENT_REQUIRED":
                    {
                        return TotpEnrolmentRequired;
                    }
                case "TOTP_CODE_REQUIRED":
                    {
                        return TotpCodeRequired;
                    }
                case "STEP_UP_REQUIRED":
                    {
                        return StepUpRequired;
                    }
                case "TOTP_CODE_INVALID":
                    {
                        return TotpCodeInvalid;
                    }
                case "TWO_FACTOR_UNAVAILABLE":
                    {
                        return TwoFactorUnavailable;
                    }
                case "AUTH_ACCOUNT_DEACTIVATED":
                    {
                        return AuthAccountDeactivated;
                    }
                case "STAFF_DEACTIVATION_REFUSED":
                    {
                        return StaffDeactivationRefused;
                    }
                case "STAFF_ROLE_CHANGE_REFUSED":
                    {
                        return StaffRoleChangeRefused;
                    }
                case "SCRIPT_TOKEN_EXPIRED":
                    {
                        return ScriptTokenExpired;
                    }
                case "SCRIPT_TOKEN_REVOKED":
                    {
                        return ScriptTokenRevoked;
                    }
                case "SCRIPT_TOKEN_SCOPE_REQUIRED":
                    {
                        return ScriptTokenScopeRequired;
                    }
                case "RELEASE_INVALID_VERSION":
                    {
                        return ReleaseInvalidVersion;
                    }
                case "RELEASE_ALREADY_EXISTS":
                    {
                        return ReleaseAlreadyExists;
                    }
                case "RELEASE_VERSION_NOT_NEWER":
                    {
                        return ReleaseVersionNotNewer;
                    }
                case "RELEASE_ARTIFACTS_MISSING":
                    {
                        return ReleaseArtifactsMissing;
                    }
                case "RELEASE_ARTIFACT_NOT_FOUND":
                    {
                        return ReleaseArtifactNotFound;
                    }
                case "RELEASE_NOT_FOUND":
                    {
                        return ReleaseNotFound;
                    }
                case "RELEASE_NOT_PENDING":
                    {
                        return ReleaseNotPending;
                    }
                case "RANGE_NOT_SATISFIABLE":
                    {
                        return RangeNotSatisfiable;
                    }
                case "NETWORK_ERROR":
                    {
                        return NetworkError;
                    }
                // The explicit UNKNOWN case and the default branch return the same descriptor.
                // From the result alone, a caller cannot tell whether the code was "UNKNOWN" or
                // unrecognised.
                case "UNKNOWN":
                    {
                        return Unknown;
                    }
                // The fallback for any string without a case. Because it returns Unknown rather
                // than throwing or building a key from the input, a code added elsewhere shows the
                // generic message until a property and a case exist here for it.
                default:
                    {
                        return Unknown;
                    }
            }
        }
    }

    public static partial class Update
    {
        /// <summary>
        /// UpdatedTo and DriverFallback sit directly under "update.". DriverFallback(d) records
        /// driver = d as a plain string, with no checking of its value.
        /// </summary>
        public static Msg UpdatedTo(string version) => new Msg("update.updatedTo", [new MsgArg("version", version)]);
        public static Msg DriverFallback(string driver) => new Msg("update.driverFallback", [new MsgArg("driver", driver)]);

        /// <summary>
        /// Keys under "update.overlay.". Several members take the version string, and Downloading
        /// takes a preformatted percent.
        /// </summary>
        public static class Overlay
        {
            public static Msg Title => new Msg("update.overlay.title", null);
            public static Msg Description => new Msg("update.overlay.description", null);
            /// <summary>
            /// TargetVersion, DevBuild, CannotUpdateHere and Failed.StartFailed all store the
            /// version under the argument name "version", each with its own key.
            /// </summary>
            public static Msg TargetVersion(string version) => new Msg("update.overlay.targetVersion", [new MsgArg("version", version)]);
            public static Msg Checking => new Msg("update.overlay.checking", null);
            /// <summary>
            /// percent is a string, unlike the double counts elsewhere, so the caller rounds and
            /// formats it before the call. DownloadingUnknown is a separate key with no argument at
            /// all.
            /// </summary>
            public static Msg Downloading(string percent) => new Msg("update.overlay.downloading", [new MsgArg("percent", percent)]);
            public static Msg DownloadingUnknown => new Msg("update.overlay.downloadingUnknown", null);
            public static Msg Installing => new Msg("update.overlay.installing", null);
            public static Msg Restarting => new Msg("update.overlay.restarting", null);
            public static Msg Unavailable => new Msg("update.overlay.unavailable", null);
            public static Msg DevBuild(string version) => new Msg("update.overlay.devBuild", [new MsgArg("version", version)]);
            public static Msg CannotUpdateHere(string version) => new Msg("update.overlay.cannotUpdateHere", [new MsgArg("version", version)]);
            public static Msg DownloadPage => new Msg("update.overlay.downloadPage", null);

            /// <summary>
            /// Nested one level deeper, so keys take the form "update.overlay.failed.&lt;name&gt;".
            /// Failed.Check is a different key from Overlay.Checking, "update.overlay.checking".
            /// </summary>
            public static class Failed
            {
                public static Msg Check => new Msg("update.overlay.failed.check", null);
                public static Msg Download => new Msg("update.overlay.failed.download", null);
                public static Msg Install => new Msg("update.overlay.failed.install", null);
                public static Msg Restart => new Msg("update.overlay.failed.restart", null);
                /// <summary>
                /// megabytes is a double, so a fractional amount such as 1.5 can be passed. No
                /// rounding or unit conversion happens here.
                /// </summary>
                public static Msg DiskSpace(double megabytes) => new Msg("update.overlay.failed.diskSpace", [new MsgArg("megabytes", megabytes)]);
                public static Msg Reinstall => new Msg("update.overlay.failed.reinstall", null);
                /// <summary>
                /// Stores the version like the Overlay members above but under the failed segment,
                /// "update.overlay.failed.startFailed".
                /// </summary>
                public static Msg StartFailed(string version) => new Msg("update.overlay.failed.startFailed", [new MsgArg("version", version)]);

            }

        }

        public static partial class Banner
        {
            /// <summary>
            /// Two string arguments, stored in order: version, then countdown. The countdown is
            /// passed as already-formatted text, so Scheduled(v, c) records version = v and
            /// countdown = c under key "update.banner.scheduled".
            /// </summary>
            public static Msg Scheduled(string version, string countdown) => new Msg("update.banner.scheduled", [new MsgArg("version", version), new MsgArg("countdown", countdown)]);

        }

    }

}
