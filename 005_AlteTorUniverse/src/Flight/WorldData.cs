namespace AlteTor.Universe.Flight;

/// <summary>
/// The whole world's data as one value, for <see cref="DataWorld"/>.
/// </summary>
public sealed record WorldData(IReadOnlyList<SystemData> Systems,
                               IReadOnlyList<BodyData> Bodies,
                               IReadOnlyList<StationData> Stations,
                               IReadOnlyList<ShapeData> Shapes);
