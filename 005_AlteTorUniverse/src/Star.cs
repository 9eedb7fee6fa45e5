namespace AlteTor.Universe;

/// <summary>
/// The system star.
/// </summary>
public sealed record Star(
string Name,
uint Seed,
StarClass Class,
GalaxyComponent Component,
double Mass,
double Luminosity,
double Radius,
double Teff);

/// <summary>A planetary ring, by its inner and outer edge.</summary>
public sealed record Ring(double Inner, double Outer);
