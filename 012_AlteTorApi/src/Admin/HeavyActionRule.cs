namespace AlteTor.Api.Admin;

/// <summary>
/// How many people must hold a heavy action for it to be run at all.
/// </summary>
public enum HeavyActionRule
{
    /// <summary>At least one, which every accepted step-up already guarantees.</summary>
    OnePerson,

    /// <summary>Two.</summary>
    TwoPeople,
}
