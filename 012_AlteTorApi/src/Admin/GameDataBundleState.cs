namespace AlteTor.Api.Admin;

/// <summary>
/// Where one game-data bundle stands. <see cref="Active"/> is the bundle game data is handed
/// out from.
/// </summary>
public enum GameDataBundleState
{
    Draft,
    Gated,

    /// <summary>
    /// Gated, with a cut-over time set, and not yet reached.
    /// </summary>
    Scheduled,

    Active,

    /// <summary>Superseded: kept for its own validation record, never handed out to a game client.</summary>
    Retired,

    /// <summary>
    /// Unknown is the last member, not zero, so a default value reads as Draft instead.
    /// </summary>
    Unknown,
}
