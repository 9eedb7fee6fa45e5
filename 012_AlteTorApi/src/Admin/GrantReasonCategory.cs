namespace AlteTor.Api.Admin;

/// <summary>
/// The fixed category the server requires of every grant or take.
/// </summary>
public enum GrantReasonCategory
{
    /// <summary>
    /// Compensation is the zero value, so an unset category reads as compensation.
    /// </summary>
    Compensation,
    Correction,
    Test,
    Other,
}
