namespace AlteTor.UpdateKit;

/// <summary>
/// One of the steps made while switching the pointer to a new install.
/// </summary>
public enum PointerSwitchStep
{
    /// <summary>
    /// The new pointer has been written, but only to a temporary file: nothing has been replaced yet.
    /// </summary>
    TemporaryWritten,

    /// <summary>
    /// The backup has been copied.
    /// </summary>
    BackupCopied,

    /// <summary>
    /// The pointer has been replaced.
    /// </summary>
    Replaced,
}
