using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>Downloads the release manifest.</summary>
public sealed class ManifestDownloader
{
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public ManifestDownloader(HttpClient api, TimeProvider time)
    {
        _http = api;
        _time = time;
    }

    /// <summary>The longest manifest read, in bytes.</summary>
    private const int MaxBytes = 1048576;

    /// <summary>
    /// The manifest's bytes exactly as served, since its signature covers them, from the address the
    /// feed gave: an absolute http or https one, or one under the client's base. The whole fetch is
    /// bounded by <see cref="ArchiveDownloader.StallTimeout"/> on the connection's own clock.
    /// </summary>
    /// <exception cref="PackageRejectedException">The manifest is larger than the limit.</exception>
    /// <exception cref="DownloadFailedException">The connection broke or timed out, or the server answered something else.</exception>
    /// <exception cref="OperationCanceledException">Cancelled.</exception>
    public async Task<byte[]> DownloadAsync(string url, CancellationToken cancel)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        using var timeout = new CancellationTokenSource(ArchiveDownloader.StallTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token);
        try
        {
            using var response = await _http.GetAsync(ArchiveAddress.Resolve(_http, url),
                HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new DownloadFailedException($"The manifest answered HTTP {(int)response.StatusCode}.");
            }
            // A declared length over the limit is refused before any byte is read; a body longer
            // than it declared, or that declared none, is cut off at the limit below.
            if (response.Content.Headers.ContentLength > MaxBytes)
            {
                throw TooLarge();
            }
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var bytes = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = await body.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0;)
            {
                if (bytes.Length + read > MaxBytes)
                {
                    throw TooLarge();
                }
                bytes.Write(buffer, 0, read);
            }
            return bytes.ToArray();
        }
        catch (OperationCanceledException error) when (timeout.IsCancellationRequested && !cancel.IsCancellationRequested)
        {
            throw new DownloadFailedException($"The manifest did not arrive within {ArchiveDownloader.StallTimeout.TotalSeconds:0} s.", error);
        }
        catch (HttpRequestException error)
        {
            throw new DownloadFailedException(error.Message, error);
        }
    }

    /// <summary>
    /// The message names the manifest size limit as 1048576 bytes.
    /// </summary>
    private static PackageRejectedException TooLarge() =>
        new(PackageProblem.Manifest, "The manifest is larger than 1048576 bytes.");
}
