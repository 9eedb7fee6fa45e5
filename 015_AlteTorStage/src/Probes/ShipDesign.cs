namespace AlteTor.Stage.Probes;

/// <summary>One ship design as the probe models it: the remembered placements of its
/// parts. A ship's parts are fixed for its whole lifetime.</summary>
public sealed record ShipDesign(IReadOnlyList<ModulePart> Parts);
