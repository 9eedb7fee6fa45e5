namespace AlteTor.Session;

/// <summary>
/// Restores a remembered session at startup.
/// </summary>
public interface ISessionRestore
{
    /// <summary>Tries to restore the remembered session and reports what came of it.</summary>
    public Task<RestoreOutcome> RestoreAsync();
}

/// <summary>
/// What came of restoring (or trying to restore) a session at startup.
/// </summary>
public enum RestoreOutcome
{
    /// <summary>The remembered session was restored.</summary>
    Restored,

    /// <summary>There is no usable remembered session.</summary>
    SignedOut,

    /// <summary>The server could not be reached; the remembered session is kept.</summary>
    Unavailable,
}
