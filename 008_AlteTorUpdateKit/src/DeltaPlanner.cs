namespace AlteTor.UpdateKit;

/// <summary>Turns a manifest and the archive's index into a download, or refuses.</summary>
/// <remarks>
/// Everything here is arithmetic over two tables, with no archive and no network in it. The
/// decisions that matter are all conservative: an archive that disagrees with its manifest
/// anywhere is refused rather than patched.
/// </remarks>
public static class DeltaPlanner
{
    /// <summary>At most this share of the archive, in percent, may be fetched, or the delta is declined.</summary>
    public const int MaxPercent = 70;

    /// <summary>How far apart two wanted files may sit and still share one request.</summary>
    public const long MaxGap = 16 * 1024;

    /// <summary>Plans a sync from one archive's index and the files it can be spared.</summary>
    /// <param name="package">What the channel wants of this platform.</param>
    /// <param name="entries">Every entry of the archive, folders included.</param>
    /// <param name="reusable">Installed files whose content the manifest can still vouch for.</param>
    /// <param name="directoryBytes">What fetching the index itself will cost, counted against savings.</param>
    /// <returns>A declined plan rather than an exception, for every condition a repaired or local file can cause.</returns>
    public static DeltaPlan Plan(PackageManifest package, IReadOnlyList<ZipEntry> entries,
        IReadOnlyList<ReusedFile> reusable, long directoryBytes)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(reusable);

        // With nothing reusable every file would be fetched, so a delta could only cost more than
        // the whole archive.
        if (reusable.Count == 0)
            return Declined("The running version has nothing the new one can reuse");

        // Folders are left out because the manifest lists only files and the check below would
        // refuse them. A name that repeats keeps its last entry.
        var byName = new Dictionary<string, ZipEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
            if (entry.IsFolder is false) byName[entry.Name] = entry;

        var reused = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in reusable) reused.Add(file.File.Path);

        var manifested = new HashSet<string>(StringComparer.Ordinal);
        var wanted = new List<DeltaFetch>();
        foreach (var file in package.Files)
        {
            manifested.Add(file.Path);

            if (byName.TryGetValue(file.Path, out var entry) is false)
                return Declined($"The archive lacks '{file.Path}'");

            // Sizes are compared before the reuse skip, so a reused file must also match the
            // archive.
            if (entry.Size != file.Size)
                return Declined(
                    $"The archive holds '{file.Path}' with {entry.Size} bytes, not the manifest's {file.Size}");

            // Reused files are never fetched, so their compression method does not matter.
            if (reused.Contains(file.Path)) continue;

            if (entry.Method is not (ZipEntry.Stored or ZipEntry.Deflated))
                return Declined($"The archive stores '{file.Path}' with compression method {entry.Method}");

            wanted.Add(new DeltaFetch(file, entry));
        }

        // Any archive file the manifest does not list refuses the whole delta, even when nothing
        // would fetch it.
        foreach (string name in byName.Keys)
            if (manifested.Contains(name) is false)
                return Declined($"The archive holds '{name}', which the manifest does not list");

        var spans = DeltaSpan.Group(wanted, MaxGap);
        var plan = new DeltaPlan { Reused = Ordered(package, reusable), Spans = spans, DirectoryBytes = directoryBytes };

        // The directory has to be fetched whether or not anything else is worth it, so it counts.
        long fetched = directoryBytes + plan.FetchBytes;
        // The comparison is kept in whole numbers: for a 100 MB archive, 71 MB fetched gives 7100
        // against 7000 and is declined, while exactly 70 MB passes.
        if (fetched * 100 > package.Archive.Size * MaxPercent)
            return Declined(
                $"The delta would fetch {Megabytes(fetched)} of the archive's {Megabytes(package.Archive.Size)}, " +
                $"over {MaxPercent} percent");

        return plan;
    }

    private static DeltaPlan Declined(string why) => new() { Declined = why };

    /// <summary>
    /// The result follows the manifest's order. Reusable files the manifest does not list are
    /// dropped, and for a repeated path the last one wins.
    /// </summary>
    private static List<ReusedFile> Ordered(PackageManifest package, IReadOnlyList<ReusedFile> reusable)
    {
        var source = new Dictionary<string, ReusedFile>(StringComparer.Ordinal);
        foreach (var file in reusable) source[file.File.Path] = file;

        var result = new List<ReusedFile>(source.Count);
        foreach (var file in package.Files)
            if (source.TryGetValue(file.Path, out var reused)) result.Add(reused);

        return result;
    }

    private static string Megabytes(long bytes) =>
        (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
}

/// <summary>What must be fetched to make an archive match its manifest, plus what it can keep.</summary>
public sealed record DeltaPlan
{
    /// <summary>Files to keep from the running version, already matched to the manifest.</summary>
    public IReadOnlyList<ReusedFile> Reused { get; init; } = [];

    /// <summary>The ranges to fetch.</summary>
    public IReadOnlyList<DeltaSpan> Spans { get; init; } = [];

    /// <summary>What reading the directory costs, so a saving of very small files cannot hide it.</summary>
    public long DirectoryBytes { get; init; }

    /// <summary>Bytes the spans will transfer.</summary>
    public long FetchBytes => Spans.Sum(span => span.Length);

    /// <summary>Why the delta was declined, or null when it was not.</summary>
    public string? Declined { get; init; }
}
