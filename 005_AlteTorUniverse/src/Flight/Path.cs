/*
 * Immutable records describe a flight path as segments: an instantaneous jump between systems, or
 * timed spans attached to a body, docked at a station port, or following a shape in a frame.
 */
namespace AlteTor.Universe.Flight;

public readonly record struct Basis(Double3 X, Double3 Y, Double3 Z)
{
    /// <summary>
    /// Passes the three stored axes and the point to Vec3.InBasis.
    /// </summary>
    public Double3 Place(Double3 a)
        => Vec3.InBasis(X, Y, Z, a);
}

public abstract record class PathSegment;

public sealed record class JumpSegment(
    double T,
    string FromSystem,
    string ToSystem,
    Double3 From,
    Double3 To) : PathSegment;

/// <summary>
/// T1 is nullable, so a timed segment may have no end time.
/// </summary>
public abstract record class TimedSegment(
    double T0,
    double? T1) : PathSegment;

public sealed record class AttachedSegment(
    double T0,
    double? T1,
    string Body,
    double Lat,
    double Lon,
    double Heading) : TimedSegment(T0, T1);

public sealed record class DockedSegment(
    double T0,
    double? T1,
    string Station,
    int Port) : TimedSegment(T0, T1);

public sealed record class KnotsSegment(
    double T0,
    double? T1,
    string Frame,
    string Shape,
    Basis Basis,
    double TShape0) : TimedSegment(T0, T1);
