/*
 * One body's orbit and size data; a non-negative Parent marks a moon, and AddressArg turns code
 * spaces into hyphens.
 */
using AlteTor.Universe;

namespace AlteTor.Stage.Placeholder;

public sealed record PlaceholderBody(
    string Code,
    BodyKind Kind,
    double RadiusM,
    int Parent,
    double OrbitRadiusM,
    double PeriodSeconds,
    double Phase,
    double Inclination,
    double Node,
    double DayHours,
    uint Seed)
{
    public string AddressArg => Code.Replace(' ', '-');

    public bool IsMoon => Parent >= 0;
}
