/*
 * Carries out the install's file operations directly on disk, using UTF-8 text, overwriting copies
 * and moves, and folder listings by bare name. A missing folder lists as empty and deletes as a
 * no-op, so callers need no existence check.
 */
namespace AlteTor.UpdateKit;

/// <summary>The real file system behind <see cref="IInstallFiles"/>.</summary>
public sealed class DiskInstallFiles : IInstallFiles
{
    /// <inheritdoc />
    public bool Exists(string path) => File.Exists(path);

    /// <inheritdoc />
    public string ReadText(string path) => File.ReadAllText(path, System.Text.Encoding.UTF8);

    /// <inheritdoc />
    public void WriteFlushed(string path, string text)
    {
        // FileMode.Create truncates an existing file, and FileShare.None keeps other handles out
        // during the write.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
        // flushToDisk asks the operating system to push the bytes to the device before returning.
        stream.Flush(flushToDisk: true);
    }

    /// <inheritdoc />
    public void Copy(string from, string to) => File.Copy(from, to, overwrite: true);

    /// <inheritdoc />
    public void Move(string from, string to) => File.Move(from, to, overwrite: true);

    /// <inheritdoc />
    public void CreateFolder(string path) => Directory.CreateDirectory(path);

    /// <inheritdoc />
    public IReadOnlyList<string> Folders(string path)
    {
        if (!Directory.Exists(path))
        {
            return Array.Empty<string>();
        }
        List<string> names = [];
        foreach (string folder in Directory.EnumerateDirectories(path))
        {
            // Gives the bare name, so "root/versions/1.2" becomes "1.2".
            names.Add(Path.GetFileName(folder));
        }
        return names;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Files(string path)
    {
        if (!Directory.Exists(path))
        {
            return Array.Empty<string>();
        }
        List<string> names = [];
        foreach (string file in Directory.EnumerateFiles(path))
        {
            names.Add(Path.GetFileName(file));
        }
        return names;
    }

    /// <inheritdoc />
    public void DeleteFile(string path) => File.Delete(path);

    /// <inheritdoc />
    public void DeleteFolder(string path)
    {
        if (Directory.Exists(path))
        {
            // Recursive deletion removes the contents too, so a non-empty folder does not throw.
            Directory.Delete(path, recursive: true);
        }
    }
}
