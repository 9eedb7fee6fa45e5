// A stand-in for the game's backend: the download host a published release's manifest and archive are
// fetched from, whole or by byte ranges (Range, and If-Range on the file's SHA-256 as its entity tag),
// and the publishing that puts a release on it and on the update feed.
using System.Security.Cryptography;
using AlteTor.Contracts.Api;
using Microsoft.Net.Http.Headers;

namespace AlteTor.Stubs.GameServer;

/// <summary>
/// The files of published releases on their own address, as a download host serves them. Each file is
/// tagged with its SHA-256, so a range asked under another file's tag is answered with the whole file.
/// </summary>
public sealed class ReleaseHost : IDisposable
{
    private readonly WebApplication _app;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (byte[] Bytes, EntityTagHeaderValue Tag)> _files = new(StringComparer.Ordinal);

    private ReleaseHost(string url)
    {
        _app = WebApplication.CreateBuilder(["--urls", url]).Build();
        _app.MapGet("/releases/{**path}", (string path) =>
        {
            lock (_gate)
                return _files.TryGetValue(path, out var file)
                    ? Results.File(file.Bytes, "application/octet-stream", entityTag: file.Tag, enableRangeProcessing: true)
                    : Results.NotFound();
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = GameServerApp.Address(_app);
    }

    /// <summary>Where it listens, e.g. <c>http://127.0.0.1:5081/</c>.</summary>
    public Uri Url { get; }

    /// <summary>Starts on one address, e.g. <c>http://127.0.0.1:0</c> for a free loopback port.</summary>
    public static ReleaseHost Start(string url) => new(url);

    /// <summary>Puts a file on the host, replacing one of the same path, and answers its address.</summary>
    public Uri Put(string path, byte[] bytes)
    {
        var tag = new EntityTagHeaderValue("\"" + Convert.ToHexStringLower(SHA256.HashData(bytes)) + "\"");
        lock (_gate) _files[path] = (bytes, tag);
        return new Uri(Url, "releases/" + path);
    }

    /// <summary>
    /// Publishes a version for one target and arch: its manifest goes on this host, and the release on
    /// the server's update feed with the manifest's signature as the feed carries it.
    /// </summary>
    public void Publish(GameState state, string target, string arch, string version, string notes, byte[] manifest, string signature)
    {
        var update = new GameUpdateDto
        {
            Version = version,
            Notes = notes,
            PublishedAt = state.Time.GetUtcNow(),
            ManifestUrl = Put($"{version}/{target}-{arch}/manifest.json", manifest).ToString(),
            ManifestSignature = signature,
        };
        lock (state.Gate) state.Releases.Add(new PublishedRelease(target, arch, update));
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
