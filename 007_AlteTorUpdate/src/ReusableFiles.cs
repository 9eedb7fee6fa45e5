using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>The running version's files that a new version's manifest still vouches for.</summary>
internal static class ReusableFiles
{
    /// <summary>
    /// Every manifest file that <paramref name="runningFolder"/> holds with the manifest's size and
    /// SHA-256. A file that is missing, of another length or other bytes, or cannot be read is
    /// simply not reused; the size is compared first, so such a file is mostly not even read.
    /// </summary>
    public static IReadOnlyList<ReusedFile> Find(PackageManifest manifest, string runningFolder, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrEmpty(runningFolder);
        var found = new List<ReusedFile>();
        foreach (var file in manifest.Files)
        {
            cancel.ThrowIfCancellationRequested();
            // Manifest paths are relative with '/', and the manifest's own checks keep them inside.
            var path = Path.Combine(runningFolder, file.Path.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length == file.Size && InstalledVersion.Sha256(path, cancel) == file.Sha256)
                {
                    found.Add(new ReusedFile(file, path));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be read is fetched like a changed one.
            }
        }
        return found;
    }
}
