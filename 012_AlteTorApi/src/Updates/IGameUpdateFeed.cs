namespace AlteTor.Api.Updates;

/// <summary>
/// The game client's own pull of its update feed.
/// </summary>
public interface IGameUpdateFeed
{
    /// <summary>
    /// The client asks with its own target, arch and current version, all three passed as strings.
    /// </summary>
    Task<GameUpdateOffer?> LatestAsync(string target, string arch, string currentVersion, CancellationToken cancel);
}
