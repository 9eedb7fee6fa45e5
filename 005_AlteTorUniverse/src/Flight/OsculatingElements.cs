/*
 * Converts position and velocity relative to a central body of gravitational parameter mu into
 * two-body orbital elements, and back. Of measures the true anomaly in a perifocal frame built
 * from the periapsis direction and the angular-momentum normal. PointAt rebuilds that frame from H
 * and PeriapsisDir to place a state at another true anomaly on the same conic.
 */
namespace AlteTor.Universe.Flight;

/// <summary>Два тела: r/v относительно M.</summary>
public readonly record struct OsculatingElements(
	Double3 H, Double3 E, double Eccentricity, double Energy, double A, double P,
	double Periapsis, double? Apoapsis, Double3 PeriapsisDir, double TrueAnomaly)
{
	public static OsculatingElements Of(Double3 r, Double3 v, double mu)
	{
		double rLen = r.Length;
		var h = Double3.Cross(r, v);
		var vh = Double3.Cross(v, h);
		// Eccentricity vector: it points toward periapsis and its length is the eccentricity.
		var evec = new Double3(vh.X / mu - r.X / rLen, vh.Y / mu - r.Y / rLen, vh.Z / mu - r.Z / rLen);
		double e = evec.Length;

		double energy = Double3.Dot(v, v) / 2 - mu / rLen;
		double p = Double3.Dot(h, h) / mu;
		double a = -mu / (2 * energy);

		// A circular orbit has no periapsis, so r becomes the reference and nu comes out 0.
		var periDir = e == 0 ? Vec3.Unit(r) : Vec3.Unit(evec);
		var wNorm = Vec3.Unit(h);
		var qDir = Double3.Cross(wNorm, periDir);
		double nu = Math.Atan2(Double3.Dot(qDir, r), Double3.Dot(periDir, r));

		// Apoapsis stays null for open orbits, where e ≥ 1.
		return new OsculatingElements(
			H: h, E: evec, Eccentricity: e, Energy: energy, A: a, P: p,
			Periapsis: p / (1 + e), Apoapsis: e < 1 ? p / (1 - e) : null,
			PeriapsisDir: periDir, TrueAnomaly: nu
		);
	}

	/// <summary>Накладывает на эти же элементы нужный истинный аномалий — r и v на любой другой точке.</summary>
	public StateVector PointAt(double nu, double mu)
	{
		var q = Double3.Cross(Vec3.Unit(H), PeriapsisDir);
		double cos = Math.Cos(nu), sin = Math.Sin(nu);
		// Conic equation: e = 0.5 and nu = 0 give r = P/1.5.
		double r = P / (1 + Eccentricity * cos);
		double vK = Math.Sqrt(mu / P);

		var rVec = new Double3(
			r * (cos * PeriapsisDir.X + sin * q.X),
			r * (cos * PeriapsisDir.Y + sin * q.Y),
			r * (cos * PeriapsisDir.Z + sin * q.Z));
		var vVec = new Double3(
			vK * ((Eccentricity + cos) * q.X - sin * PeriapsisDir.X),
			vK * ((Eccentricity + cos) * q.Y - sin * PeriapsisDir.Y),
			vK * ((Eccentricity + cos) * q.Z - sin * PeriapsisDir.Z));
		return new StateVector(rVec, vVec);
	}
}
