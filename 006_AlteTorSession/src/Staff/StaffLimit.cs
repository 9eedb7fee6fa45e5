namespace AlteTor.Session.Staff;

/// <summary>
/// A boundary described next to the staff permissions it applies to.
/// </summary>
public enum StaffLimit
{
    /// <summary>Only with linked feedback.</summary>
    WithLinkedFeedback,

    /// <summary>Only under a live grant.</summary>
    UnderLiveGrant,

    /// <summary>Personal data stays masked.</summary>
    PersonalDataMasked,

    /// <summary>Up to seven days, for content.</summary>
    UpTo7DaysForContent,

    /// <summary>Within seven days.</summary>
    Within7Days,

    /// <summary>One company at a time.</summary>
    OneCompanyAtATime,

    /// <summary>Only the account's own feedback.</summary>
    AccountFeedbackOnly,

    /// <summary>Moderation metrics.</summary>
    ModerationMetrics,

    /// <summary>Server and support metrics.</summary>
    ServerAndSupportMetrics,

    /// <summary>Only this admin's own actions.</summary>
    OwnActions,
}
