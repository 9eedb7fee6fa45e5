namespace AlteTor.App.Startup;

public enum StartupPhase
{
    /// <summary>
    /// CheckingUpdates is the zero value, so startup begins with the blocking update check, before
    /// the session is restored.
    /// </summary>
    CheckingUpdates,
    RestoringSession,
    /// <summary>
    /// The server did not answer for the session — which proves nothing about whether the stored
    /// session is still good, so it is kept and the traveller may retry. This is NOT
    /// "signed out": the app treats it exactly like Ready for signing-out, clearing, and
    /// session persistence (those act only on Ready), and only difference is a retry offer. Conflating "could not ask" with "not signed in" would discard a
    /// session the traveller may still be entitled to.
    /// </summary>
    SessionUnavailable,
    Ready,
    Blocked, // A self-contained stop-and-update decision
}

/// <summary>The startup check's outcome.</summary>
public enum StartupUpdateCheckResult { Continue, Blocked }
