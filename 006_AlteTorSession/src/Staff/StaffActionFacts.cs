namespace AlteTor.Session.Staff;

/// <summary>What a staff limit measures an attempted action against, one field per limit.</summary>
public sealed record StaffActionFacts
{
    /// <summary>What the action is filed under, for <see cref="StaffLimit.WithLinkedFeedback"/>.</summary>
    public StaffReasonLink? LinkedTo { get; init; }

    /// <summary>Whether the grant the action would act under is live, for <see cref="StaffLimit.UnderLiveGrant"/>.</summary>
    public bool? LiveGrant { get; init; }

    /// <summary>Whether personal data would be shown, for <see cref="StaffLimit.PersonalDataMasked"/>.</summary>
    public bool? PersonalDataShown { get; init; }

    /// <summary>For <see cref="StaffLimit.UpTo7DaysForContent"/>: zero is not within it.</summary>
    public double? DurationHours { get; init; }

    /// <summary>For <see cref="StaffLimit.UpTo7DaysForContent"/>.</summary>
    public bool? ForContent { get; init; }

    /// <summary>For <see cref="StaffLimit.Within7Days"/>. Null when the charge's age is unknown.</summary>
    public double? ChargeAgeHours { get; init; }

    /// <summary>For <see cref="StaffLimit.OneCompanyAtATime"/>.</summary>
    public bool? ManyCompanies { get; init; }

    /// <summary>
    /// For <see cref="StaffLimit.AccountFeedbackOnly"/>: the feedback's type, which must be
    /// <see cref="StaffPermissions.AccountFeedbackType"/>. Null when no feedback is involved.
    /// </summary>
    public string? FeedbackType { get; init; }

    /// <summary>
    /// For <see cref="StaffLimit.ModerationMetrics"/> and <see cref="StaffLimit.ServerAndSupportMetrics"/>:
    /// "moderation", "server" or "support", null for none.
    /// </summary>
    public string? MetricsGroup { get; init; }

    /// <summary>Whether the action covers every entry; a limit without a field of its own requires false.</summary>
    public bool? AllEntries { get; init; }
}
