using AlteTor.Api.GameData;
using AlteTor.Core;

namespace AlteTor.App.GameData;

/// <summary>One branch catalogue's state — what to show, not how it is drawn. One source of
/// truth, so no heading, banner or retry control can disagree about which catalogue is shown.</summary>
public sealed record CatalogView(
    GameDataLoad Load,
    GameDataVersion? Version,
    CatalogIndex? Index,
    AppError? Error)
{
    /// <summary>Before the first read: nothing shown yet, neither full nor failed.</summary>
    public static CatalogView Idle { get; } = new(GameDataLoad.Idle, null, null, null);

    /// <summary>Shown, but the screen is offering a retry — the tree stays usable meanwhile.</summary>
    public bool Stale => Index is not null && Error is not null;
}
