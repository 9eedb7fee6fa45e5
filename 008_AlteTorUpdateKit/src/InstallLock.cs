namespace AlteTor.UpdateKit;

/// <summary>The lock that keeps two installers from installing together.</summary>
/// <remarks>
/// The lock is the file's handle: exactly one process can hold it at a time, and the operating
/// system releases it when that process is gone, including when the process crashes.
/// </remarks>
public sealed class InstallLock : IDisposable
{
    /// <summary>How often a held lock is tried again.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly FileStream _file;

    private InstallLock(FileStream file) => _file = file;

    /// <summary>Takes the lock without waiting, or returns <see langword="null"/> if it is held.</summary>
    public static InstallLock? TryAcquire(InstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The root is created first so a first run does not fail on a missing folder.
        Directory.CreateDirectory(layout.Root);
        try
        {
            // FileShare.None makes any second open fail while this handle lives. The file itself
            // is never deleted; only the handle is the lock.
            return new InstallLock(new FileStream(
                layout.InstallLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException cause) when (cause is not (FileNotFoundException or DirectoryNotFoundException))
        {
            // A sharing failure means another holder has it. Missing file or folder errors are not
            // caught and reach the caller.
            return null;
        }
    }

    /// <summary>Waits, polling at <see cref="PollInterval"/>, until the lock can be taken or the timeout passes.</summary>
    /// <remarks>
    /// Returns <see langword="null"/> when it is still held at the deadline. Both the deadline and
    /// the wait between attempts follow <paramref name="time"/>.
    /// A missing file or folder is not waited for: it is not a held lock.
    /// </remarks>
    public static async Task<InstallLock?> AcquireAsync(
        InstallLayout layout, TimeProvider time, TimeSpan timeout, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(time);
        // With a zero or negative timeout, exactly one attempt is made.
        DateTimeOffset deadline = time.GetUtcNow() + timeout;
        while (true)
        {
            if (TryAcquire(layout) is { } held)
            {
                return held;
            }
            // The deadline is checked only after an attempt, so at least one attempt always runs.
            if (time.GetUtcNow() >= deadline)
            {
                return null;
            }
            // Cancellation ends the wait by throwing, not by returning null.
            await Task.Delay(PollInterval, time, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>Releases the lock.</summary>
    public void Dispose() => _file.Dispose();
}
