namespace AlteTor.Session;

/// <summary>
/// What came of refreshing the session.
/// </summary>
public enum RefreshOutcome
{
    /// <summary>The token was refreshed; the session is healthy.</summary>
    Refreshed,

    /// <summary>The session ended, or there was no token at all.</summary>
    SignedOut,

    /// <summary>The refresh could not be completed; the stored session is kept.</summary>
    Unavailable,
}
