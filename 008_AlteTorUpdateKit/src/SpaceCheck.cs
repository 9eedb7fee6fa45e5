namespace AlteTor.UpdateKit;

/// <summary>Decides whether a folder has room for bytes, with margin.</summary>
public static class SpaceCheck
{
    /// <summary>Ten percent over what will be written, so a folder is never filled exactly.</summary>
    public static long WithMargin(long bytes) => bytes + (bytes + 9) / 10;

    /// <summary>Throws rather than write while bytes stand short of the room they need, with the margin.</summary>
    /// <remarks>
    /// Zero or fewer bytes need no room, so the check is safe to call before every write.
    /// <see langword="null"/> vouches for the folder: a volume nothing can be asked of still has to be writable for anything
    /// to be written.
    /// </remarks>
    /// <exception cref="NotEnoughSpaceException">The volume is known to be short of room.</exception>
    public static void Require(IDiskSpace disk, string folder, long bytes)
    {
        ArgumentNullException.ThrowIfNull(disk);

        if (disk.AvailableBytes(folder) is not { } available) return;

        // For 1,000 bytes the margin makes 1,100, so 1,050 available still throws with 50 missing.
        // Rounding up gives even a single byte a margin of one.
        long missing = WithMargin(bytes) - available;
        if (missing > 0)
            throw new NotEnoughSpaceException(missing, folder);
    }
}
