namespace AlteTor.Api.Admin;

/// <summary>
/// The put-live side of the game-data bundles.
/// </summary>
public interface IAdminGameDataGateway
{
    /// <summary>
    /// Bundles are named by hash, and every other call here takes that hash as its key.
    /// </summary>
    Task<IReadOnlyList<GameDataBundleInfo>> ListAsync(CancellationToken cancel);

    Task<GameDataBundleDetail> ShowAsync(string hash, CancellationToken cancel);

    /// <summary>
    /// The differences between two bundles drawn against each other.
    /// </summary>
    Task<GameDataDiff> DiffAsync(string hash, string against, CancellationToken cancel);

    /// <summary>Schedule a cut-over of a bundle, at <paramref name="atUt"/>.</summary>
    Task ScheduleAsync(string hash, long atUt, AdminReason reason, CancellationToken cancel);

    /// <summary>
    /// Cancelling needs a reason, just as scheduling does.
    /// </summary>
    Task CancelAsync(string hash, AdminReason reason, CancellationToken cancel);
}
