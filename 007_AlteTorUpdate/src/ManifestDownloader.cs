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

    /// <summary>
    /// The message names the manifest size limit as 1048576 bytes.
    /// </summary>
    private static PackageRejectedException TooLarge() =>
        new(PackageProblem.TooLarge, "The manifest is larger than 1048576 bytes.");
}
