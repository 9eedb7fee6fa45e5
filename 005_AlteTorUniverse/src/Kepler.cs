using System;
using System.Numerics;

namespace AlteTor.Universe;

/// <summary>
/// An elliptic orbit: semi-major axis, eccentricity, inclination, longitude of the
/// ascending node, argument of periapsis, mean anomaly at the epoch (angles in degrees),
/// and the period in seconds.
/// </summary>
public readonly record struct Orbit(
	double A,
	double E,
	double IncDeg,
	double NodeDeg,
	double PeriDeg,
	double M0Deg,
	double PeriodSeconds);

public static class Kepler
{
	public const double Tau = 2*Math.PI;
	public const double Deg = Math.PI/180.0;

	/// <summary>
	/// The number of Newton iterations on Kepler's equation.
	/// </summary>
	public const int NewtonSteps = 6;

	/// <summary>
	/// M(t) = M₀ + n t, with n = 2π/P and t the seconds since the epoch, reduced to [0, 2π).
	/// </summary>
	public static double MeanAnomaly(in Orbit orbit, double t)
	{
		// % keeps the dividend's sign, so a negative M₀ or t can leave m negative. M₀ = −90° at t
		// = 0 gives −π/2, which is lifted to 3π/2.
		var m = (orbit.M0Deg*Deg + Tau*(t/orbit.PeriodSeconds)) % Tau;

		return m < 0 ? m + Tau : m;
	}

	/// <summary>
	/// Newton's iteration on Kepler's equation M = E − e·sinE, starting from M + e·sinM.
	/// </summary>
	public static double EccentricAnomaly(double m, double e)
	{
		// For 0 ≤ e < 1 the derivative 1 − e·cosE stays positive, so no step divides by zero.
		var ea = m + e*Math.Sin(m);

		for (var step = 0; step < NewtonSteps; step++)
			ea -= (ea - e*Math.Sin(ea) - m)/(1 - e*Math.Cos(ea));

		return ea;
	}

	/// <summary>
	/// The position at eccentric anomaly E: the perifocal point
	/// (a(cosE − e), a√(1 − e²)·sinE, 0) rotated by R₃(Ω)R₁(i)R₃(ω), then
	/// returned as (x, z, −y).
	/// </summary>
	public static Double3 PositionAtAnomaly(in Orbit orbit, double ea)
	{
		var e = orbit.E;
		// b and c are the perifocal x and y.
		var b = orbit.A*(Math.Cos(ea) - e);
		var c = orbit.A*Math.Sqrt(1 - e*e)*Math.Sin(ea);

		var omega = orbit.NodeDeg*Deg;
		var cw = Math.Cos(omega);
		var sw = Math.Sin(omega);

		var peri = orbit.PeriDeg*Deg;
		var cp = Math.Cos(peri);
		var sp = Math.Sin(peri);

		var inc = orbit.IncDeg*Deg;
		var ci = Math.Cos(inc);
		var si = Math.Sin(inc);

		// These are the rows of R₃(Ω)R₁(i)R₃(ω) applied to (b, c, 0); the third column drops out
		// because the perifocal z is 0.
		var x = (cw*cp - sw*sp*ci)*b + (-cw*sp - sw*cp*ci)*c;
		var y = (sw*cp + cw*sp*ci)*b + (-sw*sp + cw*cp*ci)*c;
		var z = sp*si*b + cp*si*c;

		return new(x, z, -y);
	}

	/// <summary>
	/// The position at time t, by the anomaly.
	/// </summary>
	public static Double3 Position(in Orbit orbit, double t)
		=> PositionAtAnomaly(in orbit, EccentricAnomaly(MeanAnomaly(in orbit, t), orbit.E));
}
