namespace AlteTor.Update;

/// <summary>
/// The manifest needs a bootstrapper this installation does not have: the version goes
/// to the installer, and the installed copy is left as it is.
/// </summary>
public sealed class BootstrapperTooOldException : Exception
{
    public BootstrapperTooOldException()
    {
    }

    /// <summary>
    /// Thrown by the manifest check, before any archive is downloaded.
    /// </summary>
    public BootstrapperTooOldException(string message) : base(message)
    {
    }

    public BootstrapperTooOldException(string message, Exception inner) : base(message, inner)
    {
    }
}
