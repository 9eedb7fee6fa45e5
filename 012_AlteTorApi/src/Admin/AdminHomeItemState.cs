namespace AlteTor.Api.Admin;

/// <summary>Whether one staff member can see one home-page item.</summary>
public enum AdminHomeItemState
{
    /// <summary>The item is part of the summary.</summary>
    Shown,

    /// <summary>
    /// The item is deliberately withheld from this staff member's role. Carries no server data
    /// and must not be rendered as an error.
    /// </summary>
    Refused,

    /// <summary>The server could not provide the item; a per-block failure, not the whole screen.</summary>
    Unavailable,
}
