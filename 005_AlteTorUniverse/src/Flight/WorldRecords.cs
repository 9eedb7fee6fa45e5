namespace AlteTor.Universe.Flight;

// What a data file describes, as plain records.  Fields a data file may omit
// are null.
public sealed record BodyData(string Id, double Mu, double Radius,
                              string? Parent, CircleData? Orbit,
                              SpinData? Spin);

/// <summary>
/// Gravity lists body ids, kept in the data's order.
/// </summary>
public sealed record SystemData(string Id, string Star, IReadOnlyList<string> Gravity);

/// <summary>
/// Ports are positions relative to the station, indexed from zero.
/// </summary>
public sealed record StationData(string Id, string Body, CircleData Orbit,
                                 IReadOnlyList<Double3> Ports);

public sealed record ShapeData(string Id, KnotShape Shape);
