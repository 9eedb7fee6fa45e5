namespace AlteTor.App.Admin.Inbox;

/// <summary>Where raising the public issue has got to.</summary>
public enum IssueStep
{
    /// <summary>Offered, but no copy yet.</summary>
    Create,
    /// <summary>Nothing is on offer — no choosing a kind, nothing to copy.</summary>
    Off,
    /// <summary>
    /// Pending, Open and Failed follow Create and Off; Create is the zero value, so an unset step
    /// means offered.
    /// </summary>
    Pending,
    Open,
    Failed,
}
