/*
 * Asks the release feed whether a build newer than currentVersion exists for a target and arch,
 * sending all three as query values through Wire.Path, and reads the answer as a GameUpdateDto
 * carrying the manifest's address and its signature.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The game's own update feed, <c>/v1/client-releases/update</c>; nothing newer is a 204.</summary>
public sealed class ClientReleaseClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public Task<GameUpdateDto> GetGameUpdateAsync(string target, string arch, string currentVersion, CancellationToken cancel) =>
        _wire.SendAsync<GameUpdateDto>(
            HttpMethod.Get,
            Wire.Path("/v1/client-releases/update", ("target", target), ("arch", arch), ("currentVersion", currentVersion)),
            null,
            cancel);
}

public sealed class GameUpdateDto
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTimeOffset PublishedAt { get; set; }
    public string ManifestUrl { get; set; } = "";
    public string ManifestSignature { get; set; } = "";
}
