using AlteTor.Api.GameData;
using AlteTor.Core;

namespace AlteTor.App.GameData;

/// <summary>The branches screen's state — what to show, not how it is drawn. One source of truth, so
/// no row list, empty line and error banner can disagree about which branches exist.</summary>
public sealed record BranchesView(
    GameDataLoad Load,
    IReadOnlyList<BranchCard> Cards,
    AppError? Error)
{
    /// <summary>Before the first read: nothing shown yet, neither empty nor failed.</summary>
    public static BranchesView Idle { get; } = new(GameDataLoad.Idle, Array.Empty<BranchCard>(), null);
}
