namespace AlteTor.UpdateKit;

/// <summary>Reads and switches <see cref="InstallLayout.CurrentPointer"/>, the file that names the version
/// a start runs and the one before it.</summary>
/// <remarks>
/// A switch takes the steps of <see cref="PointerSwitchStep"/> in order: the new pointer is written under a
/// side name, copied to <see cref="InstallLayout.CurrentPointerBackup"/>, then moved over the pointer. A
/// pointer that cannot be read is read from that copy.
/// </remarks>
public sealed class PointerSwitch
{
    private readonly InstallLayout _layout;
    private readonly IInstallFiles _files;

    public PointerSwitch(InstallLayout layout, TimeProvider time, IInstallFiles files)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(files);
        _layout = layout;
        _files = files;
    }

    /// <summary>The pointer, or its copy when the pointer is missing or damaged. Before the first switch there is
    /// neither, and the newest complete version stands in; null when no version is complete.</summary>
    public CurrentPointer? Read() => Written() ?? (Marked() is [var newest, ..] ? new CurrentPointer(newest, null) : null);

    /// <summary>The installed versions, newest first: every version folder with its complete marker, and the
    /// version the pointer names.</summary>
    public IReadOnlyList<string> CompleteVersions()
    {
        List<string> versions = Marked();
        if (Written()?.Version is { } current && PackageVersion.IsValid(current) && !versions.Contains(current))
        {
            versions.Add(current);
            versions.Sort((a, b) => PackageVersion.Compare(b, a));
        }
        return versions;
    }

    /// <summary>The version folders with their complete marker, newest first.</summary>
    private List<string> Marked()
    {
        List<string> versions = [];
        foreach (string name in _files.Folders(_layout.Versions))
        {
            // A folder whose name is no version is none of ours.
            if (PackageVersion.IsValid(name) && _files.Exists(_layout.CompleteMarker(name)))
            {
                versions.Add(name);
            }
        }
        versions.Sort((a, b) => PackageVersion.Compare(b, a));
        return versions;
    }

    /// <summary>Makes <paramref name="version"/> current; the version it replaces becomes the previous one.</summary>
    /// <exception cref="IOException">A step could not be written; the pointer is then still the old one.</exception>
    /// <exception cref="UnauthorizedAccessException">The install root is not writable.</exception>
    public void Switch(string version)
    {
        InstallLayout.CheckVersion(version);
        CurrentPointer? current = Read();
        // Switching onto the version already current keeps its previous one.
        CurrentPointer next = current is null ? new CurrentPointer(version, null)
            : current.Version == version ? current
            : new CurrentPointer(version, current.Version);

        string temporary = _layout.CurrentPointer + ".tmp";
        _files.CreateFolder(_layout.Root);
        // PointerSwitchStep.TemporaryWritten.
        _files.WriteFlushed(temporary, next.ToJson());
        // PointerSwitchStep.BackupCopied.
        _files.Copy(temporary, _layout.CurrentPointerBackup);
        // PointerSwitchStep.Replaced.
        _files.Move(temporary, _layout.CurrentPointer);
    }

    /// <summary>The pointer, or its copy when the pointer is missing or damaged; null when neither reads.</summary>
    private CurrentPointer? Written() => ReadFrom(_layout.CurrentPointer) ?? ReadFrom(_layout.CurrentPointerBackup);

    private CurrentPointer? ReadFrom(string path)
    {
        try
        {
            return _files.Exists(path) ? CurrentPointer.Parse(_files.ReadText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
