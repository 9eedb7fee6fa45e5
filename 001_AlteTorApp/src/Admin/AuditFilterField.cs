namespace AlteTor.App.Admin;

/// <summary>Which search field a filter edit belongs to.</summary>
public enum AuditFilterField
{
    /// <summary>From.</summary>
    From,

    /// <summary>To.</summary>
    To,
}
