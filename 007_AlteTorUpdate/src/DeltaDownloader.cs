using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>Fetches a new version as only the files it does not already have.</summary>
public sealed class DeltaDownloader
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly IDiskSpace _disk;
    private readonly Func<string, Stream> _openPartial;
    private readonly int _tailBytes;

    public DeltaDownloader(HttpClient http, TimeProvider time, IDiskSpace? disk = null, Func<string, Stream>? openPartial = null, int tailBytes = 192 * 1024)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(time);
        // The directory is read from the end of the archive, so the tail has to
        // hold at least the smallest possible end record.
        ArgumentOutOfRangeException.ThrowIfLessThan(tailBytes, 22);

        _http = http;
        _time = time;
        _disk = disk ?? new DiskSpace();
        _openPartial = openPartial ?? ArchiveDownloader.OpenPartial;
        _tailBytes = tailBytes;
    }

    /// <summary>
    /// Downloads only the parts of the new archive the running version cannot
    /// supply, then checks every fetched file.
    /// </summary>
    public async Task<DeltaDownload> DownloadAsync(PackageManifest manifest, InstallLayout layout,
        string runningFolder, Action<DownloadProgress> progress, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrEmpty(runningFolder);
        ArgumentNullException.ThrowIfNull(progress);

        var archive = manifest.Archive;

        // Finding reusable files reads the running installation, so it does not
        // run on the calling thread. Without any, the download is refused before
        // anything is asked for over the network.
        var reusable = await Task.Run(() => ReusableFiles.Find(manifest, runningFolder, cancel), cancel).ConfigureAwait(false);
        if (reusable.Count == 0)
            throw new DeltaUnavailableException("The running version has nothing the new one can reuse.");

        var ranges = new ArchiveRanges(_http, _time, archive);

        var (entries, directoryBytes) = await ranges.ReadDirectoryAsync(_tailBytes, cancel).ConfigureAwait(false);
        var plan = DeltaPlanner.Plan(manifest, entries, reusable, directoryBytes);

        var why = plan.Declined;
        if (why is not null)
            throw new DeltaUnavailableException(why);

        // The folder is keyed by version and archive hash, so partial span files from a different
        // archive are never resumed into this one.
        var folder = layout.DeltaDownload(manifest.Version, archive.Sha256);
        Directory.CreateDirectory(folder);

        // Bytes each span already has on disk from an earlier attempt; complete spans are skipped
        // and partial ones resume where they stopped.
        var have = new long[plan.Spans.Count];
        for (var i = 0; i < have.Length; i++)
            have[i] = Kept(SpanFile(folder, plan.Spans[i]), plan.Spans[i].Length);

        var received = have.Sum();
        // Only what is still to fetch counts, plus room to unpack. With FetchBytes 100 MB, 40 MB
        // kept and 2 GB unpacked, 2.06 GB must be free.
        SpaceCheck.Require(_disk, folder, plan.FetchBytes - received + manifest.UnpackedSize);

        var meter = new ProgressMeter(_time, plan.FetchBytes, progress);
        // Forced so the screen shows resumed bytes at once instead of starting at zero.
        meter.Update(received, force: true);

        try
        {
            for (var i = 0; i < have.Length; i++)
            {
                var span = plan.Spans[i];
                var kept = have[i];
                if (kept >= span.Length) continue;

                await FetchAsync(ranges, span, SpanFile(folder, span), kept,
                    n => { received += n; meter.Update(received); }, cancel).ConfigureAwait(false);
            }
        }
        catch (IOException error) when (NotEnoughSpaceException.IsDiskFull(error))
        {
            // Recomputed from received at the moment of failure. The exception carries the
            // shortfall, or the whole need when free space is unknown.
            var needed = SpaceCheck.WithMargin(plan.FetchBytes - received + manifest.UnpackedSize);
            var available = _disk.AvailableBytes(folder);
            throw new NotEnoughSpaceException(available is null ? needed : needed - available.Value, folder, error);
        }

        // Forced so the last report reads the full total even if the throttle would skip it.
        meter.Update(plan.FetchBytes, force: true);

        try
        {
            // Every fetched file is read back and checked, so an answer that is
            // wrong anywhere inside a span is caught the same way a corrupt
            // archive is caught.
            var staged = await Task.Run(() => Verified(plan, folder, cancel), cancel).ConfigureAwait(false);
            return new DeltaDownload(plan.Reused, staged, folder, plan.FetchBytes, archive.Size);
        }
        catch (PackageRejectedException)
        {
            // Only a rejected package clears the folder; cancellation or network errors leave
            // partial files for the next attempt to resume.
            DeleteFolder(folder);
            throw;
        }
    }

    /// <summary>
    /// The name holds the span's offsets, so a file is only reused for exactly the same span.
    /// </summary>
    private static string SpanFile(string folder, DeltaSpan span) => Path.Combine(folder, $"{span.Start}-{span.End}.span");

    private static long Kept(string path, long length)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return 0;

        // More than the whole span cannot be a partial download of it.
        if (info.Length > length)
        {
            info.Delete();
            return 0;
        }

        return info.Length;
    }

    private async Task FetchAsync(ArchiveRanges ranges, DeltaSpan span, string path, long have,
        Action<int> advanced, CancellationToken cancel)
    {
        var file = _openPartial(path);
        await using var _ = file.ConfigureAwait(false);

        // Anything after `have` came from a different server or is half-written.
        file.SetLength(have);
        file.Position = have;

        // End is exclusive but the range's last byte is inclusive. A span 100–200 with 30 kept
        // asks for bytes 130–199.
        await ranges.CopyAsync(span.Start + have, span.End - 1, file, advanced, cancel).ConfigureAwait(false);
        await file.FlushAsync(cancel).ConfigureAwait(false);
    }

    /// <param name="plan">Must come from <see cref="DeltaPlanner.Plan"/> — every offset in it is trusted.</param>
    private static List<StagedFile> Verified(DeltaPlan plan, string folder, CancellationToken cancel)
    {
        var staged = new List<StagedFile>();

        foreach (var span in plan.Spans)
        {
            var path = SpanFile(folder, span);
            foreach (var item in span.Files)
            {
                cancel.ThrowIfCancellationRequested();

                // The entry's header position inside the span file. A header at 5000 in a span
                // starting at 4096 sits at 904.
                var file = new StagedFile(item.File, item.Entry, path, item.Entry.HeaderOffset - span.Start);
                StagedFiles.Verify(file, cancel);
                staged.Add(file);
            }
        }

        return staged;
    }

    private static void DeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Best effort only.
        }
    }
}
