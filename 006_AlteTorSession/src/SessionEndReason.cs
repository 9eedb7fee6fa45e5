namespace AlteTor.Session;

/// <summary>
/// Why a remembered session reads as over.
/// </summary>
public enum SessionEndReason
{
    /// <summary>The session was signed out.</summary>
    SignedOut,

    /// <summary>The token expired; recovery is to sign in again.</summary>
    Expired,

    /// <summary>The session was ended for security reasons.</summary>
    EndedForSecurity,
}
