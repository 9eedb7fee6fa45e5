namespace AlteTor.App.Diagnostics;

/// <summary>
/// One file written whole or not at all: the bytes go to <c>path.tmp</c>, are flushed to the disc and then moved
/// over <c>path</c>, so a crash in between leaves the old file or the new one, never half of one.
/// </summary>
internal static class AtomicFile
{
    /// <summary>Writes the bytes, creating the folder; an I/O failure is the caller's.</summary>
    public static void Write(string path, byte[] bytes)
    {
        if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
        {
            Directory.CreateDirectory(folder);
        }

        string temp = path + ".tmp";
        using (FileStream file = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes);
            file.Flush(flushToDisk: true);
        }

        File.Move(temp, path, overwrite: true);
    }
}
