namespace AlteTor.Universe.Flight;

/// <summary>A state vector.</summary>
public readonly record struct StateVector(Double3 R, Double3 V);

/// <summary>
/// Unit returns zero instead of dividing by a zero length. InBasis computes a.X*x + a.Y*y + a.Z*z.
/// </summary>
public static class Vec3
{
  /// <summary>A unit vector; the zero vector for a zero input.</summary>
  public static Double3 Unit(Double3 a)
  {
    var l = a.Length;
    return l == 0 ? Double3.Zero : new(a.X / l, a.Y / l, a.Z / l);
  }

  /// <summary>The components of <c>a</c> in the basis (<c>x</c>, <c>y</c>, <c>z</c>).</summary>
  public static Double3 InBasis(Double3 x, Double3 y, Double3 z, Double3 a)
    => new(x.X * a.X + y.X * a.Y + z.X * a.Z, x.Y * a.X + y.Y * a.Y + z.Y * a.Z,
      x.Z * a.X + y.Z * a.Y + z.Z * a.Z);
}
