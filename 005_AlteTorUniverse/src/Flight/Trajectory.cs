/*
 * Declares six sealed record kinds of segment, each handing its T0 and nullable T1 to the shared
 * TimedSegment base, plus the DisplayFrame value used by torch segments.
 */
namespace AlteTor.Universe.Flight;

public sealed record CircularSegment(
    double T0, double? T1, string Frame, CircularOrbit Orbit) : TimedSegment(T0, T1);

public sealed record KeplerSegment(
    double T0, double? T1, string Frame,
    Double3 R0, Double3 V0, double Mu) : TimedSegment(T0, T1);

/// <summary>
/// As a readonly record struct, each DisplayFrame is copied by value and compares equal when FromUt
/// and Body match.
/// </summary>
public readonly record struct DisplayFrame(double FromUt, string Body);

public sealed record TorchSegment(
    double T0, double? T1, TorchLeg Leg, bool Fallback,
    IReadOnlyList<DisplayFrame> DisplayFrames) : TimedSegment(T0, T1);

public sealed record HoldSegment(
    double T0, double? T1, FrameRef Frame, Double3 Offset,
    HoldPurpose Purpose, double? ChargeFromUt) : TimedSegment(T0, T1);

public sealed record ProximitySegment(
    double T0, double? T1, string Station, int Port,
    ProximityProfile Profile) : TimedSegment(T0, T1);

public sealed record StationKeepSegment(
    double T0, double? T1, string Body, Double3 Offset) : TimedSegment(T0, T1);
