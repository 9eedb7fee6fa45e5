/*
 * Gives position, velocity, acceleration and a thrust flag at time tau for a leg that burns along
 * U at A for T1b, coasts for Tc, burns against U for T2b, then drifts. CPerp acts in both burns,
 * so every state comes in closed form from R0 and V0 via Placed.
 */
namespace AlteTor.Universe.Flight;

/// <summary>A bang-coast-bang leg in closed form.</summary>
public readonly record struct TorchLeg(Double3 R0, Double3 V0, Double3 U, Double3 CPerp, double A, double T1b,
  double Tc, double T2b)
{
  public TorchState At(double tau) {
    var u = U;
    var cp = CPerp;
    var a = A;
    var t1 = T1b;
    var tc = Tc;
    var t2 = T2b;

    // First burn: tau from zero to T1b, with U and CPerp both acting.
    if(tau <= t1) {
      var s = 0.5 * tau * tau;
      var (pos, vel) = Placed(tau, tau, s, a * s, a * tau);
      return new(pos, vel, cp + u * a, true);
    }

    // j is the time since the second burn began; negative means still coasting.
    var j = tau - t1 - tc;
    if(j < 0) {
      var d = 0.5 * t1 * t1 + t1 * (tau - t1);
      var (pos, vel) = Placed(tau, t1, d, a * d, a * t1);
      return new(pos, vel, Double3.Zero, false);
    }

    var b = 0.5 * t1 * t1 + t1 * tc; // first-burn distance plus crossing distance
    if(j <= t2) {
      var k = 0.5 * j * j;
      var (pos, vel) = Placed(tau, t1 + j, b + t1 * j + k, a * (b + t1 * j - k), a * (t1 - j));
      return new(pos, vel, cp - u * a, true);
    }

    var p = 0.5 * t2 * t2;
    var burn = t1 + tc + t2;
    var (pos2, vel2) = Placed(burn, t1 + t2, b + t1 * t2 + p, a * (b + t1 * t2 - p), a * (t1 - t2));
    var tp = tau - burn; // past second burn-out it is drift at the terminal velocity
    return new(pos2 + vel2 * tp, vel2, Double3.Zero, false);
  }

  /// <summary>
  /// big and beta are CPerp's displacement and velocity factors; s and sd are U's, already scaled
  /// by A.
  /// </summary>
  private (Double3, Double3) Placed(double tau, double beta, double big, double s, double sd) {
    var r0 = R0;
    var v0 = V0;
    var u = U;
    var cp = CPerp;
    return (new(r0.X + v0.X * tau + cp.X * big + u.X * s, r0.Y + v0.Y * tau + cp.Y * big + u.Y * s,
        r0.Z + v0.Z * tau + cp.Z * big + u.Z * s),
      new(v0.X + cp.X * beta + u.X * sd, v0.Y + cp.Y * beta + u.Y * sd, v0.Z + cp.Z * beta + u.Z * sd));
  }
}
