namespace AlteTor.Session.Staff;

/// <summary>
/// One right granted to a staff member. A right that is denied or not named is simply absent.
/// </summary>
public enum StaffPermission
{
    /// <summary>The world-wide view.</summary>
    WorldGodView,

    /// <summary>View the world as one person sees it.</summary>
    WorldViewAs,

    /// <summary>Ask a user for a personal-data grant.</summary>
    SecretDataGrant,

    /// <summary>Open personal data inside a grant the admin holds.</summary>
    SecretDataRead,

    /// <summary>Search, filter, and open accounts without personal data revealed.</summary>
    AccountsRead,

    /// <summary>Reveal personal data.</summary>
    AccountsRevealPersonalData,

    /// <summary>Suspend sign-in.</summary>
    AccountsSuspend,

    /// <summary>Ban sign-in.</summary>
    AccountsBan,

    /// <summary>Force a profile rename.</summary>
    AccountsForceRename,

    /// <summary>Manual Premium entries.</summary>
    PremiumManual,

    /// <summary>Payment and entitlement state.</summary>
    PaymentsRead,

    /// <summary>A refund.</summary>
    PaymentsRefund,

    /// <summary>Review a second refund.</summary>
    PaymentsReviewSecondRefund,

    /// <summary>Read the ledger.</summary>
    LedgerRead,

    /// <summary>Check the ledger.</summary>
    LedgerCheck,

    /// <summary>Correct the ledger.</summary>
    LedgerCorrect,

    /// <summary>Grant items.</summary>
    ItemsGrant,

    /// <summary>Open and close a freeze.</summary>
    FreezesManage,

    /// <summary>Publish a transparency report.</summary>
    TransparencyPublish,

    /// <summary>Prepare a data export.</summary>
    DataPrepare,

    /// <summary>Publish a data export.</summary>
    DataPublish,

    /// <summary>The report queue.</summary>
    ModerationRead,

    /// <summary>Act on a report.</summary>
    ModerationAct,

    /// <summary>Name policy.</summary>
    NamesManage,

    /// <summary>Moderate channels.</summary>
    ChannelsModerate,

    /// <summary>Read feedback.</summary>
    FeedbackRead,

    /// <summary>Triage feedback.</summary>
    FeedbackTriage,

    /// <summary>Link feedback to a GitHub issue.</summary>
    FeedbackGithubIssue,

    /// <summary>Releases.</summary>
    ReleasesManage,

    /// <summary>Announcements.</summary>
    AnnouncementsManage,

    /// <summary>Maintenance windows.</summary>
    MaintenanceManage,

    /// <summary>The roadmap.</summary>
    RoadmapManage,

    /// <summary>Decide approvals.</summary>
    ApprovalsDecide,

    /// <summary>Read metrics.</summary>
    MetricsRead,

    /// <summary>Staff records and their roles.</summary>
    StaffManage,

    /// <summary>Read the audit log.</summary>
    AuditRead,

    /// <summary>Manage script tokens.</summary>
    ScriptTokensManage,
}
