namespace AlteTor.UpdateKit;

/// <summary>Removes the version folders a start no longer needs, once the current version has said hello
/// (spec.md, 9.3): every version but the current one, its previous one and any newer one still to be applied.</summary>
public sealed class Pruner(InstallLayout layout, IInstallFiles files)
{
    /// <summary>Deletes what <paramref name="pointer"/> leaves behind and forgets its launch records. A folder
    /// with a file in use is skipped and tried again at the next start.</summary>
    public PruneResult Prune(CurrentPointer pointer, LaunchRecords records)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(records);
        List<string> deleted = [];
        List<string> skipped = [];
        foreach (string version in files.Folders(layout.Versions))
        {
            if (!PackageVersion.IsValid(version) || version == pointer.Version || version == pointer.Previous
                || PackageVersion.IsNewer(version, pointer.Version))
            {
                continue;
            }

            try
            {
                // The marker goes first, so a folder only half removed never counts as complete.
                files.DeleteFile(layout.CompleteMarker(version));
                files.DeleteFolder(layout.VersionFolder(version));
                records.Forget(version);
                deleted.Add(version);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                skipped.Add(version);
            }
        }

        return new PruneResult(deleted, skipped);
    }
}

/// <summary>The versions one pass removed, and those it had to leave for now.</summary>
public sealed record PruneResult(IReadOnlyList<string> Deleted, IReadOnlyList<string> Skipped);
