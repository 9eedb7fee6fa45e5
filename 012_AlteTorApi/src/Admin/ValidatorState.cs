namespace AlteTor.Api.Admin;

/// <summary>
/// Passed is the zero value, so a default state reads as passed, not Unknown.
/// </summary>
public enum ValidatorState
{
    Passed,
    Failed,

    /// <summary>The server ran and reported no outcome.</summary>
    Reported,
    NotRun,
    Unknown,
}
