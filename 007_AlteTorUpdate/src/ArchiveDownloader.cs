using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>
/// The archive could not be fetched: the connection broke, no byte arrived for too long, or
/// something answered without the archive.
/// </summary>
public sealed class DownloadFailedException : IOException
{

    public DownloadFailedException() { }
    public DownloadFailedException(string message) : base(message) { }
    public DownloadFailedException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Fetches the archive over the catalogue's address. One stream, read in order, and the whole file
/// is checked against the manifest's length and SHA-256 at the end.
/// Two failures mean a server that cannot: caught as <see cref="HttpRequestException"/> and
/// stall-guarded as <see cref="OperationCanceledException"/>, both rethrown as
/// <see cref="DownloadFailedException"/>; caller cancellation passes through unchanged.
/// </summary>
public sealed class ArchiveDownloader
{

    /// <summary>
    /// No byte for this long, and the download is abandoned. Asked with the connection's own
    /// <see cref="TimeProvider"/>.
    /// </summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How often the shells are told the progress again: four times a second.</summary>
    public static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// 128 KiB (131072 = 128 × 1024), used both for each network read and as the file stream's own
    /// buffer.
    /// </summary>
    private const int BufferSize = 131072;

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly IDiskSpace _disk;
    private readonly Func<string, Stream> _openPartial;

    /// <summary>
    /// Disk space and opening of the partial file may be swapped out; the defaults query the real
    /// disk and use OpenPartial.
    /// </summary>
    public ArchiveDownloader(HttpClient http, TimeProvider time, IDiskSpace? disk = null,
        Func<string, Stream>? openPartial = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(time);
        _http = http;
        _time = time;
        _disk = disk ?? new DiskSpace();
        _openPartial = openPartial ?? OpenPartial;
    }

    /// <summary>
    /// Fetches the archive into <paramref name="partial"/>, continuing after bytes already there from
    /// an earlier attempt. <see cref="DownloadProgress"/> counts in bytes, against
    /// <see cref="PackageArchive.Size"/>.
    /// </summary>
    /// <exception cref="PackageRejectedException">The finished file is the wrong length or the wrong bytes.</exception>
    /// <exception cref="DownloadFailedException">The connection broke, or something but the archive answered.</exception>
    /// <exception cref="OperationCanceledException">Cancelled.</exception>
    public async Task DownloadAsync(PackageManifest manifest, string partial, Action<DownloadProgress> progress,
        CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrEmpty(partial);
        ArgumentNullException.ThrowIfNull(progress);
        var archive = manifest.Archive;

        /*
         * A file longer than the archive cannot be its beginning, so it is started over. The disk
         * must hold the rest of the archive and the copy it is unpacked into.
         */
        string folder = Path.GetDirectoryName(Path.GetFullPath(partial))!;
        Directory.CreateDirectory(folder);
        // A file no longer than the archive is kept and taken to be its first bytes; whether they
        // are right is only known once the whole file has been hashed.
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (have > archive.Size)
        {
            File.Delete(partial);
            have = 0;
        }

        // Only the missing bytes count toward space. For example, a 100 MB archive with 40 MB
        // already present and 250 MB unpacked needs 60 + 250 = 310 MB free.
        SpaceCheck.Require(_disk, folder, archive.Size - have + manifest.UnpackedSize);

        var meter = new ProgressMeter(_time, archive.Size, progress);
        // A file already of full length skips the network entirely and goes straight to the check.
        if (have < archive.Size)
        {
            await FetchAsync(Address(archive.Url), manifest, partial, have, meter, cancel)
                .ConfigureAwait(false);
        }
        // The meter is closed before the hash check, so the shells see 100 % even if the check
        // then rejects the file.
        meter.Update(archive.Size, force: true);
        await CheckAsync(archive, partial, cancel).ConfigureAwait(false);
    }

    /// <summary>The archive at the address the catalogue gave, or under the client's base.</summary>
    private Uri Address(string url) => ArchiveAddress.Resolve(_http, url);

    /// <summary>Asks for the archive from byte <paramref name="have"/> on, then receives it into <paramref name="partial"/>.</summary>
    private async Task FetchAsync(Uri address, PackageManifest manifest, string partial, long have,
        ProgressMeter meter, CancellationToken cancel)
    {
        var archive = manifest.Archive;
        // The timer starts here, so the wait for the response headers counts against the stall
        // timeout too, not just the body.
        using var stall = new CancellationTokenSource(StallTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, stall.Token);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // An open-ended range, "bytes=have-"; a fresh download sends no Range at all.
        if (have > 0)
        {
            request.Headers.Range = new RangeHeaderValue(have, null);
        }
        try
        {
            // ResponseHeadersRead returns before the body, so the body is streamed through
            // CopyAsync under the stall guard rather than buffered by the client.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // A 200 to a range request means the server ignored it; the kept prefix is
                    // deleted and have becomes 0 before the headers are checked against it.
                    have = Discard(partial);   /* a whole file, not a continuation */
                    break;
                case HttpStatusCode.PartialContent:
                    break;
                default:
                    throw new DownloadFailedException($"The archive answered HTTP {(int)response.StatusCode}.");
            }
            string? refused = NotTheArchive(response, archive, have);
            if (refused != null)
            {
                throw new DownloadFailedException(refused);
            }

            await using var body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            await CopyAsync(body, manifest, partial, have, meter, stall, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException error) when (stall.IsCancellationRequested && !cancel.IsCancellationRequested)
        {
            // Only the stall fired; when the caller cancelled, the filter lets
            // OperationCanceledException through unchanged.
            throw new DownloadFailedException($"No byte arrived for {StallTimeout.TotalSeconds:0} s.", error);
        }
        catch (HttpRequestException error)
        {
            throw new DownloadFailedException(error.Message, error);
        }
    }

    /// <summary>
    /// Receives the body into the file after its first <paramref name="have"/> bytes. The
    /// <see cref="StallTimeout"/> cancels the read, so a server that accepted and then says nothing
    /// does not leave the attempt idle.
    /// </summary>
    private async Task CopyAsync(Stream body, PackageManifest manifest, string partial, long have,
        ProgressMeter meter, CancellationTokenSource stall, CancellationToken cancel)
    {
        var archive = manifest.Archive;
        await using var file = _openPartial(partial);
        // OpenOrCreate does not truncate, so writing from have leaves the kept prefix intact;
        // after a 200 the file was deleted and starts empty at 0.
        file.Position = have;
        var buffer = new byte[BufferSize];
        long progress = have;
        while (true)
        {
            int read;
            try
            {
                read = await body.ReadAsync(buffer, cancel).ConfigureAwait(false);
            }
            catch (IOException error) when (!cancel.IsCancellationRequested)
            {
                // Filtered so that a read aborted by the caller's cancellation stays an
                // OperationCanceledException.
                throw new DownloadFailedException($"The connection broke after {progress} bytes of the archive.", error);
            }
            if (read == 0)
            {
                break;
            }
            stall.CancelAfter(StallTimeout);     /* each byte buys another 30 s */
            progress += read;
            // Checked before the write, so this loop never makes the file longer than the archive.
            if (progress > archive.Size)
            {
                throw new DownloadFailedException("The archive's Content-Length is not the manifest's size.");
            }
            await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            meter.Update(progress, force: false);
        }
        // The file is not deleted on a short body, so the bytes received so far are resumed from
        // on the next attempt.
        if (progress != archive.Size)
        {
            throw new DownloadFailedException($"The archive ended at {progress} bytes, the manifest has {archive.Size}.");
        }
    }

    /// <summary>
    /// FileShare.None keeps every other reader and writer out while the download writes.
    /// </summary>
    internal static FileStream OpenPartial(string partial) => new(partial, FileMode.OpenOrCreate,
        FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous);

    /// <summary>
    /// Not the archive the manifest describes: an HTML page, or a file of another length.
    /// </summary>
    /// <returns>The refusal, or <c>null</c> to take the file.</returns>
    private static string? NotTheArchive(HttpResponseMessage response, PackageArchive archive, long from)
    {
        var content = response.Content.Headers;
        if (content.ContentType?.MediaType == "text/html")
        {
            return "The server answered a web page, not the archive: a captive portal or a proxy?";
        }

        // Total length from Content-Range if present, else Content-Length plus the resume offset.
        // For example, resuming at 40 with Content-Length 60 gives 100. With neither header this
        // is null and the file is taken, leaving the length to CopyAsync.
        long? says = content.ContentRange?.Length ?? (content.ContentLength + from);
        return says is { } length && length != archive.Size
            ? $"The server answered a file of {length} bytes, not the archive's {archive.Size}."
            : null;
    }

    /// <summary>
    /// The whole archive on disk: its length and its SHA-256 against the manifest. A file that fails
    /// either is deleted.
    /// </summary>
    private static async Task CheckAsync(PackageArchive archive, string partial, CancellationToken cancel)
    {
        await using var file = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        long length = file.Length;
        if (length != archive.Size)
        {
            // The file is closed before Discard deletes it.
            await file.DisposeAsync().ConfigureAwait(false);
            Discard(partial);
            throw new PackageRejectedException(PackageProblem.Size,
                $"The archive has {length} bytes, not {archive.Size}.");
        }
        // The hash is lowercase hex, but the comparison ignores case, so a manifest with uppercase
        // hex also matches.
        string hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancel).ConfigureAwait(false));
        if (!string.Equals(hash, archive.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await file.DisposeAsync().ConfigureAwait(false);
            Discard(partial);
            throw new PackageRejectedException(PackageProblem.Hash,
                "The archive's SHA-256 is not the manifest's: a captive portal, a proxy's page or a broken download.");
        }
    }

    /// <returns>Zero, the new count of bytes on the disk.</returns>
    private static long Discard(string partial)
    {
        // File.Delete does not throw when the file is already gone.
        File.Delete(partial);
        return 0;
    }
}
