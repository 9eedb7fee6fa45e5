namespace AlteTor.Api.GameData;

/// <summary>
/// The two calls a client itself makes of the game-data distribution, plus the download the
/// bundle hash names.
/// </summary>
public interface IGameDataGateway
{
    /// <summary>
    /// CurrentAsync names the hash of the bundle for the client's branch, and BundleAsync downloads
    /// that bundle.
    /// </summary>
    Task<IReadOnlyList<BranchCard>> BranchesAsync(CancellationToken cancel);

    /// <summary>
    /// Which bundle the client's branch is on now.
    /// </summary>
    Task<GameDataVersion> CurrentAsync(CancellationToken cancel);

    /// <summary>The bundle's own document text, verbatim.</summary>
    Task<string> BundleAsync(string hash, CancellationToken cancel);
}
