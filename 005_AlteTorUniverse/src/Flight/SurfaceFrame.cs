/*
 * A surface frame held as three axis vectors plus a spin vector.
 */
namespace AlteTor.Universe.Flight;

public readonly record struct SurfaceFrame(Double3 X, Double3 Y, Double3 Z, Double3 Spin);
