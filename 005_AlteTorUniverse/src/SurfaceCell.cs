namespace AlteTor.Universe;

/// <summary>
/// One hex of a body's surface — its terrain, its climate and what may be built
/// on it (surface.md §3).
/// </summary>
public sealed record SurfaceCell(
    int Number,
    Terrain Terrain,
    double Elevation,
    double Temperature,
    Light? Light,
    double Solar,
    bool Coastal,
    int Fertility,
    int Slots,
    double? CostMultiplier);
