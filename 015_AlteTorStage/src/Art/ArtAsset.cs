namespace AlteTor.Stage.Art;

/// <summary>
/// An art asset: its name, file, kind, whether it is provisional, its radius and its
/// triangle counts.
/// </summary>
public sealed record ArtAsset(
    string Name,
    string File,
    ArtKind Kind,
    bool Provisional,
    double Radius,
    IReadOnlyList<int> Triangles);
