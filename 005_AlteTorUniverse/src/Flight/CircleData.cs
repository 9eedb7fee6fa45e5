/*
 * Holds circle geometry (radius, normal, reference) and spin data (axis, start direction, period).
 */
namespace AlteTor.Universe.Flight
{
    public readonly record struct CircleData(double Radius, Double3 Normal, Double3 Ref);

    public readonly record struct SpinData(Double3 Axis, Double3 X0, double Period);
}
