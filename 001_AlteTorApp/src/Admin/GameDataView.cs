using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin;

/// <summary>
/// One loaded window of game-data bundles, plus what is on screen of each.
/// </summary>
/// <param name="Load">Where the window read is.</param>
/// <param name="Bundles">The loaded versions.</param>
/// <param name="Detail">The selected version's detail, once asked for.</param>
/// <param name="Diff">The selected version's diff, once asked for.</param>
/// <param name="Error">Why the window read failed, when it did.</param>
public sealed record GameDataView(
    AdminLoad Load,
    IReadOnlyList<GameDataBundleInfo> Bundles,
    GameDataBundleDetail? Detail,
    GameDataDiff? Diff,
    AlteTor.Core.AppError? Error)
{
    /// <summary>Nothing loaded.</summary>
    public static GameDataView Idle { get; } = new(
        AdminLoad.Idle, [], null, null, null);
}
