namespace AlteTor.Workspace;

/// <summary>A point in logical points, origin top-left.</summary>
public readonly record struct LogicalPoint(double X, double Y);
