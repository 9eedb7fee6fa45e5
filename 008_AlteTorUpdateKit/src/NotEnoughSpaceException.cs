using System.IO;

namespace AlteTor.UpdateKit;

/// <summary>Refused before a write that would fill the reserved space or the volume itself.</summary>
/// <remarks>
/// An <see cref="IOException"/>, so it unwinds like any other failed write;
/// <see cref="IsDiskFull"/> tells the errors of a volume that really ran out apart.
/// </remarks>
public sealed class NotEnoughSpaceException(long missingBytes, string folder, Exception? inner = null) :
    IOException($"{missingBytes} more bytes are needed in {folder}.", inner)
{
    /// <summary>One mebibyte.</summary>
    private const long Megabyte = 1024L * 1024;

    /// <summary>How much is missing.</summary>
    /// <remarks>Never below one.</remarks>
    public long MissingBytes { get; } = Math.Max(1, missingBytes);

    /// <summary>The same figure rounded up to the megabyte a user is asked to free.</summary>
    public long MissingMegabytes => (MissingBytes + Megabyte - 1) / Megabyte;

    /// <summary>The folder whose volume ran out.</summary>
    public string Folder { get; } = folder;

    /// <summary>True when the error is the volume running out rather than anything else going wrong.</summary>
    /// <remarks>
    /// 28 is ENOSPC, 122 is EDQUOT on Linux and 69 EDQUOT on macOS; the two negative codes are
    /// the Windows HRESULTs for ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL.
    /// </remarks>
    public static bool IsDiskFull(Exception error) => error is IOException
    {
        // Only an IOException or a subclass can match, so another exception type carrying the same
        // code is not counted. The Windows codes are 0x80070000 plus the Win32 errors 39 and 112.
        HResult: -2147024857 or -2147024784 or 28 or 69 or 122
    };
}
