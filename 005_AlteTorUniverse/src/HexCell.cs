namespace AlteTor.Universe;

/// <summary>One cell of the hexagon map.</summary>
public sealed record HexCell(
    int Number, Double3 Centre, IReadOnlyList<int> Neighbours,
    IReadOnlyList<Double3> Corners);
