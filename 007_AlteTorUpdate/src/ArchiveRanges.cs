using System.IO;
using System.Net;
using System.Net.Http.Headers;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>
/// The server cannot serve the archive's ranges, or what it serves is not the manifest's archive:
/// the caller falls back to the whole archive.
/// </summary>
public sealed class DeltaUnavailableException : Exception
{

    public DeltaUnavailableException() { }
    public DeltaUnavailableException(string message) : base(message) { }
    public DeltaUnavailableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>Resolves a catalogue's archive address for <see cref="ArchiveDownloader"/> and <see cref="ArchiveRanges"/>.</summary>
internal static class ArchiveAddress
{

    /// <summary>
    /// The address a catalogue's <paramref name="url"/> is: that address itself when it is an absolute
    /// http or https one, and otherwise resolved against the client's base.
    /// </summary>
    public static Uri Resolve(HttpClient http, string url)
    {
        ArgumentNullException.ThrowIfNull(http);
        // An absolute http or https address is used as given; anything else needs the client's
        // BaseAddress, and only then does its absence throw.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? absolute)
            && absolute.Scheme is "https" or "http"
            ? absolute
            : new(http.BaseAddress ?? throw new InvalidOperationException("The client has no base address."), url);
    }
}

/// <summary>
/// The archive at its URL, read by exact byte ranges: the Central Directory in
/// <see cref="ReadDirectoryAsync"/>, then the entries it lists, fetched one request each by
/// <see cref="CopyAsync"/>. A 200 for the whole archive and a 206 without the asked
/// <c>Content-Range</c> are both refused, because every offset after them would be wrong.
/// </summary>
internal sealed class ArchiveRanges
{
    private const int BufferSize = 131072;

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly PackageArchive _archive;
    private readonly Uri _address;

    public ArchiveRanges(HttpClient http, TimeProvider time, PackageArchive archive)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(archive);
        _http = http;
        _time = time;
        _archive = archive;
        // Resolved once, so a client without a base address fails at construction rather than on
        // the first read.
        _address = ArchiveAddress.Resolve(http, archive.Url);
    }

    /// <summary>
    /// <paramref name="from"/>..<paramref name="to"/>, inclusive, in an array of its own.
    /// </summary>
    public async Task<byte[]> ReadAsync(long from, long to, CancellationToken cancel)
    {
        // Capacity is exactly the range length, e.g. 0..99 gives 100. checked throws
        // OverflowException for ranges over int.MaxValue bytes instead of wrapping.
        using var buffer = new MemoryStream(checked((int)(to - from + 1)));
        // Reports no progress; only CopyAsync callers track counts.
        await CopyAsync(from, to, buffer, _ => { }, cancel).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>
    /// <paramref name="from"/>..<paramref name="to"/> inclusive, written to <paramref name="file"/> at its
    /// current position, <paramref name="advanced"/> with each count as it lands.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Not <c>0 &lt;= from &lt;= to &lt; Size</c>.</exception>
    /// <exception cref="DownloadFailedException">
    /// The connection broke, no byte arrived for <see cref="ArchiveDownloader.StallTimeout"/>, or the
    /// server answered without the archive.
    /// </exception>
    /// <exception cref="DeltaUnavailableException">
    /// The server answered, but with either the whole archive instead of the range, or a range that is
    /// not the one asked for.
    /// </exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancel"/>.</exception>
    public async Task CopyAsync(long from, long to, Stream file, Action<int> advanced, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(advanced);
        if (from < 0 || to < from || to >= _archive.Size)
        {
            throw new ArgumentOutOfRangeException(nameof(to),
                $"Bytes {from} to {to} are not in an archive of {_archive.Size} bytes.");
        }

        /*
         * The same stall guard as the whole-archive fetch: cancelled when no byte arrives in time,
         * pushed back after each one.
         */
        using var stall = new CancellationTokenSource(ArchiveDownloader.StallTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, stall.Token);
        using var request = new HttpRequestMessage(HttpMethod.Get, _address);
        // Both ends inclusive, as in "bytes=from-to".
        request.Headers.Range = new RangeHeaderValue(from, to);
        /*
         * A server whose file does not carry the manifest's entity tag answers the whole file with a
         * 200 instead, and that is a <see cref="DeltaUnavailableException"/> like any other answer
         * that is not the manifest's bytes. The tag is the manifest's SHA-256, quoted.
         */
        request.Headers.IfRange = new RangeConditionHeaderValue(
            new EntityTagHeaderValue("\"" + _archive.Sha256.ToLowerInvariant() + "\""));

        try
        {
            // The stall timer already runs during the wait for headers.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
            /* Anything but this range of the archive ends here. */
            Check(response, from, to);

            await using Stream body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            // Inclusive bounds, so the length is to - from + 1.
            await CopyBodyAsync(body, to - from + 1, file, advanced, stall, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException error) when (stall.IsCancellationRequested && !cancel.IsCancellationRequested)
        {
            // Only when the stall fired and the caller did not cancel; caller cancellation passes
            // through unchanged.
            throw new DownloadFailedException($"No byte arrived for {ArchiveDownloader.StallTimeout.TotalSeconds:0} s.", error);
        }
        catch (HttpRequestException error)
        {
            throw new DownloadFailedException(error.Message, error);
        }
    }

    /// <summary>
    /// The Central Directory of the archive: its End Record in the last <paramref name="tailBytes"/>,
    /// its directory bytes either already in that read or one more range for it.
    /// </summary>
    /// <returns>The directory's entries, and the bytes it cost.</returns>
    /// <exception cref="DeltaUnavailableException">The archive is empty, or its directory cannot be read.</exception>
    public async Task<(IReadOnlyList<ZipEntry> Entries, long BytesRead)> ReadDirectoryAsync(int tailBytes, CancellationToken cancel)
    {
        long size = _archive.Size;
        if (size == 0)
        {
            throw new DeltaUnavailableException("The archive is empty.");
        }
        // Clamped to 0 when the archive is smaller than the tail. For example, size 1000 with
        // tailBytes 65536 reads bytes 0..999.
        long tailStart = Math.Max(0, size - tailBytes);
        byte[] tail = await ReadAsync(tailStart, size - 1, cancel).ConfigureAwait(false);
        // Counts network bytes: the tail, plus the second range if one is needed.
        long bytes = tail.Length;
        try
        {
            ZipEndRecord end = ZipDirectory.ReadEnd(tail, size);
            /*
             * The directory is almost always wholly in what was just read; otherwise one more range
             * covers it.
             */
            byte[] directory;
            // An empty directory needs no slice and no request.
            if (end.DirectorySize == 0)
            {
                directory = [];
            }
            else if (end.DirectoryOffset >= tailStart)
            {
                // Offsets are relative to the tail. For example, tailStart 9000, offset 9200 and
                // size 500 give tail[200..700].
                directory = tail[(int)(end.DirectoryOffset - tailStart)..(int)(end.DirectoryOffset + end.DirectorySize - tailStart)];
            }
            else
            {
                // The directory begins before the tail, so it costs one more request, added to the
                // byte count.
                directory = await ReadAsync(end.DirectoryOffset, end.DirectoryOffset + end.DirectorySize - 1, cancel).ConfigureAwait(false);
                bytes += directory.Length;
            }
            return (ZipDirectory.ReadEntries(directory, end), bytes);
        }
        catch (ZipUnsupportedException error)
        {
            // An archive layout ZipDirectory cannot read becomes a fallback to the whole archive
            // rather than a failure.
            throw new DeltaUnavailableException(error.Message, error);
        }
    }

    /// <exception cref="DownloadFailedException">A web page, or a status that is no answer to a range request.</exception>
    /// <exception cref="DeltaUnavailableException">
    /// The server answered, but not with this range of the archive: the archive itself, a different
    /// range, or a refusal of the range.
    /// </exception>
    private void Check(HttpResponseMessage response, long from, long to)
    {
        var content = response.Content.Headers;
        // Tested before the status, so a portal page served with 200 or 206 is a failure, not a
        // fallback.
        if (content.ContentType?.MediaType == "text/html")
        {
            throw new DownloadFailedException("The server answered a web page, not the archive: a captive portal or a proxy?");
        }
        switch (response.StatusCode)
        {
            case HttpStatusCode.PartialContent:
                {
                    ContentRangeHeaderValue? range = content.ContentRange;
                    // All three numbers must match exactly; a Content-Range without a known total
                    // ("*") or another unit is refused.
                    if (range is not { Unit: "bytes", From: { } start, To: { } end, Length: { } total }
                        || start != from || end != to || total != _archive.Size)
                    {
                        throw new DeltaUnavailableException(
                            $"The server answered {range} to the request for bytes {from}-{to} of {_archive.Size}.");
                    }
                    break;
                }
            // Also the answer when If-Range does not match the manifest's tag.
            case HttpStatusCode.OK:
                throw new DeltaUnavailableException("The server answered the whole archive to a range request: it serves no ranges, or its archive is not the manifest's.");
            case HttpStatusCode.RequestedRangeNotSatisfiable:
                throw new DeltaUnavailableException($"The server refused bytes {from}-{to} of the archive.");
            // Any other status fails the download rather than falling back.
            default:
                throw new DownloadFailedException($"The archive answered HTTP {(int)response.StatusCode}.");
        }
    }

    private static async Task CopyBodyAsync(Stream body, long length, Stream file, Action<int> advanced,
        CancellationTokenSource stall, CancellationToken cancel)
    {
        byte[] buffer = new byte[BufferSize];
        long received = 0;
        while (true)
        {
            int read;
            try
            {
                read = await body.ReadAsync(buffer, cancel).ConfigureAwait(false);
            }
            catch (IOException error) when (!cancel.IsCancellationRequested)
            {
                throw new DownloadFailedException($"The connection broke after {received} bytes of the range.", error);
            }
            if (read == 0)
            {
                break;
            }
            stall.CancelAfter(ArchiveDownloader.StallTimeout);     /* each byte buys another 30 s */
            received += read;
            /* A range never comes longer than asked. */
            if (received > length)
            {
                // Thrown before the write, so the file never receives more than length bytes.
                throw new DeltaUnavailableException($"The server sent more than the {length} bytes asked for.");
            }
            await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            // Called after each write, with that chunk's count only.
            advanced(read);
        }
        if (received < length)
        {
            // Bytes already written stay in the file at its position; the caller decides what to
            // do with them.
            throw new DownloadFailedException($"The range ended after {received} of {length} bytes.");
        }
    }
}
