namespace AlteTor.Session.Instance;

/// <summary>One running game per user data directory.</summary>
/// <remarks>
/// The lock is a file in the directory opened with no sharing. The OS releases it
/// when the holder exits or crashes, whatever its exit path, so a directory never
/// stays locked behind a dead process.
/// </remarks>
public sealed class InstanceLock : IDisposable
{
    /// <summary>The lock file name in the user data directory.</summary>
    public const string FileName = "instance.lock";

    readonly FileStream _file;

    InstanceLock(FileStream file) => _file = file;

    /// <summary>The held lock, or null when another process holds this directory.</summary>
    public static InstanceLock? TryAcquire(string userDataDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(userDataDir);
        // The directory is also where the lock lives, so it may have to be made first.
        Directory.CreateDirectory(userDataDir);
        try
        {
            // The open handle, not the file's existence, is the lock. A file left by a crashed run
            // is simply reopened, and a second open fails while the handle lives.
            return new InstanceLock(new FileStream(
                Path.Combine(userDataDir, FileName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None));
        }
        catch (IOException)
        {
            // Any IOException counts as held elsewhere. Other failures, such as denied access,
            // reach the caller.
            return null;
        }
    }

    /// <summary>Releases the lock. A directory is for an instance again afterwards.</summary>
    public void Dispose() => _file.Dispose();
}
