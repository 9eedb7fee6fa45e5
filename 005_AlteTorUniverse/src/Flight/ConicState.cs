namespace AlteTor.Universe.Flight;

/// <summary>A position and velocity on a chart with the conic solved on it, i.e. the universal
/// anomaly that generated it…</summary>
public readonly record struct ConicState(Double3 R, Double3 V, double Chi);

/// <summary>…and propagation by the universal conic, valid in every orbit class, by solving the
/// universal Kepler equation.</summary>
public static class KeplerCoast
{
    /// <summary>The band of α·r₀ around zero within which the starter treats the orbit as
    /// parabolic.</summary>
    public const double ParabolicBand = 1e-6;

    /// <summary>The fixed number of Laguerre iterations the solve runs.</summary>
    public const int LaguerreSteps = 10;

    /// <summary>The residual below which a propagation counts as converged.</summary>
    public const double ResidualLimit = 1e-12;

    /// <summary>The number of evenly spaced times over a burn at which convergence is checked.</summary>
    public const int Samples = 64;

    /// <summary>The order of Laguerre's method.</summary>
    const int LaguerreOrder = 5;

    /// <summary>The state after a coast of dt from (r0, v0), through the Lagrange coefficients.</summary>
    public static ConicState At(Double3 r0, Double3 v0, double mu, double dt)
    {
        var k = new Conic(r0, v0, mu);
        // χ solves the universal Kepler equation for dt; ψ = α·χ² has the sign of α, positive for
        // ellipses and negative for hyperbolas.
        double chi = UniversalAnomaly(k, mu, dt), c = chi * chi, psi = k.Alpha * c;
        var (s, cs) = Stumpff.Of(psi);
        // f and g are the Lagrange position coefficients, and the state at dt is r0·f + v0·g.
        double fn = 1 - c * s / k.R0n, gn = dt - c * chi * cs / k.SqrtMu;
        var r = r0 * fn + v0 * gn;
        // The velocity uses the coefficients' time derivatives, which need the new radius rn, so
        // the position must be formed first.
        double rn = r.Length, dgn = k.SqrtMu * chi * (psi * cs - 1) / (rn * k.R0n), fdn = 1 - c * s / rn;
        return new ConicState(r, r0 * dgn + v0 * fdn, chi);
    }

    /// <summary>The universal Kepler equation's residual at the solved anomaly, relative to √μ·|dt|.</summary>
    public static double Residual(Double3 r0, Double3 v0, double mu, double dt)
    {
        // Returns before dividing by √μ·|dt|, which is zero at dt = 0.
        if (dt == 0) return 0;
        var k = new Conic(r0, v0, mu);
        double chi = UniversalAnomaly(k, mu, dt);
        return Math.Abs(Kepler(k, chi, dt).F) / (k.SqrtMu * Math.Abs(dt));
    }

    /// <summary>Whether the propagation answers to the tolerance at every sample over a burn.</summary>
    public static bool Converges(Double3 r0, Double3 v0, double mu, double duration)
    {
        // Samples start at i = 1, since time zero trivially converges, and i = Samples lands on
        // the burn's end. With 64 samples, a 640 s burn is checked every 10 s. The negated
        // comparison makes a NaN residual fail.
        for (int i = 1; i <= Samples; i++)
            if (!(Residual(r0, v0, mu, duration * i / Samples) < ResidualLimit))
                return false;
        return true;
    }

    /// <summary>The universal Kepler equation, its derivative, and the second derivative Laguerre's
    /// iteration wants.</summary>
    static (double F, double G, double H) Kepler(Conic k, double chi, double dt)
    {
        double c = chi * chi, psi = k.Alpha * c;
        var (s, cs) = Stumpff.Of(psi);
        // F is zero at the solution, and G = dF/dχ equals the radius at χ.
        double f = k.Sigma * c * s + k.OneMinusAlphaR * c * chi * cs + k.R0n * chi - k.SqrtMu * dt;
        double g = k.Sigma * chi * (1 - psi * cs) + k.OneMinusAlphaR * c * s + k.R0n;
        double h = k.Sigma * (1 - psi * s) + k.OneMinusAlphaR * chi * (1 - psi * cs);
        return (f, g, h);
    }

    /// <summary>A closed-form first guess for each conic class: elliptic, hyperbolic and
    /// parabolic.</summary>
    static double Starter(Conic k, double mu, double dt)
    {
        if (dt == 0) return 0;
        // α·r₀ sets the class: above the band elliptic, below it hyperbolic, inside it parabolic.
        double e = k.Alpha * k.R0n;
        if (e > ParabolicBand)
        {
            // b and p are e·cos and e·sin of the initial eccentric anomaly, so aux is e and x is
            // that anomaly. m is the mean anomaly after dt, and E ≈ M + e·sin M becomes χ = ΔE/√α.
            double sa = Math.Sqrt(k.Alpha), b = k.OneMinusAlphaR, p = k.Sigma * sa;
            double aux = Math.Sqrt(b * b + p * p);
            double x = Math.Atan2(p, b), m = x - p + k.SqrtMu * sa * sa * sa * dt;
            return (m + aux * Math.Sin(m) - x) / sa;
        }
        if (e < -ParabolicBand)
        {
            // In the hyperbolic counterpart, b and x are e·cosh and e·sinh of the initial anomaly,
            // l is e and beta is that anomaly.
            double sc = Math.Sqrt(-k.Alpha), b = k.OneMinusAlphaR, x = k.Sigma * sc;
            double l = Math.Sqrt(b * b - x * x);
            double beta = Math.Asinh(x / l), g = x - beta + k.SqrtMu * sc * sc * sc * dt;
            return (Math.Asinh(g / l) - beta) / sc;
        }

        var j = Double3.Cross(k.R0, k.V0);
        // p2 is the semi-latus rectum h²/μ, fed to the trigonometric solution of Barker's
        // equation.
        double p2 = Double3.Dot(j, j) / mu;
        double s0 = 0.5 * Math.Atan(1 / (3 * Math.Sqrt(mu / (p2 * p2 * p2)) * dt)), t0 = Math.Atan(Math.Cbrt(Math.Tan(s0)));
        return Math.Sqrt(p2) * 2 / Math.Tan(2 * t0);
    }

    /// <summary>Laguerre's method, the order fixed, the iteration count fixed, and the sign of the
    /// radical fixed.</summary>
    static double UniversalAnomaly(Conic k, double mu, double dt)
    {
        double chi = Starter(k, mu, dt);
        for (int i = 0; i < LaguerreSteps; i++)
        {
            var (f, g, h) = Kepler(k, chi, dt);
            // The absolute value keeps the radical real when the discriminant dips negative.
            double d = Math.Sqrt(Math.Abs((LaguerreOrder - 1) * (LaguerreOrder - 1) * g * g
                - LaguerreOrder * (LaguerreOrder - 1) * f * h));
            // The radical is always added, never chosen by sign. With no early exit, convergence
            // is judged afterwards through Residual.
            chi -= LaguerreOrder * f / (g + d);
        }
        return chi;
    }

    /// <summary>The quantities of the initial state the solve uses throughout.</summary>
    readonly struct Conic
    {
        public Conic(Double3 r0, Double3 v0, double mu)
        {
            R0 = r0; V0 = v0; R0n = r0.Length; SqrtMu = Math.Sqrt(mu);
            // From vis-viva, Alpha is 1/a: positive for ellipses, negative for hyperbolas, zero
            // for parabolas.
            Alpha = 2 / R0n - Double3.Dot(v0, v0) / mu;
            Sigma = Double3.Dot(r0, v0) / SqrtMu; OneMinusAlphaR = 1 - Alpha * R0n;
        }
        public Double3 R0 { get; }
        public Double3 V0 { get; }
        public double R0n { get; }
        public double SqrtMu { get; }
        public double Alpha { get; }
        public double Sigma { get; }
        public double OneMinusAlphaR { get; }
    }
}
