/*
 * Carries one instant's inputs to attitude evaluation; gravity uses the path's stored value before
 * computing it.
 */
namespace AlteTor.Universe.Flight
{
    public readonly record struct AttitudeInputs(double T, PathState Path, string System, IFlightWorld World, FlightNumbers Flight)
    {
        public Double3 GravityAtShip() =>
            Path.Gravity ?? Gravity.At(World, System, Path.R, T);
    }
}
