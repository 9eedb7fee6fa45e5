/*
 * Pairs an evaluated attitude with a flag set while its rotation accelerates.
 */
namespace AlteTor.Universe.Flight
{
    public readonly record struct AttitudeState(Attitude Attitude, bool Rcs);
}
