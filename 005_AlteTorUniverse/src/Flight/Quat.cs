namespace AlteTor.Universe.Flight;

/// <summary>A unit quaternion, (W, X, Y, Z), for interpolating between two attitudes.</summary>
public readonly record struct Quat(double W, double X, double Y, double Z)
{
    /// <summary>The dot product of two quaternions.</summary>
    public static double Dot(Quat a, Quat b) => a.W * b.W + a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>An attitude, as a unit quaternion: the body-to-system rotation whose columns are
    /// the body's x-axis (the attitude's side axis), its body-frame y-axis (nose cross side), and
    /// its body-frame z-axis (the nose).</summary>
    public static Quat Of(Attitude attitude)
    {
        // The nose's unit vector becomes the third column, so the attitude's z-axis is the nose.
        var up = Vec3.Unit(attitude.Nose);
        var side = Vec3.Unit(Double3.Cross(attitude.Up, up));
        // Up parallel to the nose leaves no plane to span, so no side axis, and no rotation, can
        // be built.
        if (side.X == 0 && side.Y == 0 && side.Z == 0)
            throw new ArgumentOutOfRangeException(nameof(attitude),
                attitude, "An attitude needs a nose and an up off its axis.");
        // Side and the nose are orthogonal units, so their cross product is already unit length.
        var tail = Double3.Cross(up, side);

        // Shepperd's method by the largest diagonal term; `m[i,j]` is component i of `column[j]`
        // of the attitude matrix, columns of (side, tail, nose).
        var m00 = side.X; var m10 = side.Y; var m20 = side.Z;
        var m01 = tail.X; var m11 = tail.Y; var m21 = tail.Z;
        var m02 = up.X; var m12 = up.Y; var m22 = up.Z;
        var trace = m00 + m11 + m22;
        // Identity as a check: trace 3 gives s = 4 and the quaternion (1, 0, 0, 0).
        if (trace > 0)
        {
            var s = 2 * Math.Sqrt(trace + 1);
            return new Quat(s / 4, (m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s);
        }
        // Otherwise take the largest diagonal term, so the root's argument stays well above zero
        // and no division by a tiny s occurs.
        if (m00 > m11 && m00 > m22)
        {
            var s = 2 * Math.Sqrt(1 + m00 - m11 - m22);
            return new Quat((m21 - m12) / s, s / 4, (m01 + m10) / s, (m02 + m20) / s);
        }
        if (m11 > m22)
        {
            var s = 2 * Math.Sqrt(1 + m11 - m00 - m22);
            return new Quat((m02 - m20) / s, (m01 + m10) / s, s / 4, (m12 + m21) / s);
        }
        var s22 = 2 * Math.Sqrt(1 + m22 - m00 - m11);
        return new Quat((m10 - m01) / s22, (m02 + m20) / s22, (m12 + m21) / s22, s22 / 4);
    }

    /// <summary>The attitude that rotates a body by <c>q</c>.</summary>
    public Attitude ToAttitude() => new(
        new Double3(2 * (X * Z + W * Y), 2 * (Y * Z - W * X), 1 - 2 * (X * X + Y * Y)),
        new Double3(2 * (X * Y - W * Z), 1 - 2 * (X * X + Z * Z), 2 * (Y * Z + W * X)));

    /// <summary>Spherical interpolation, at the great circle's rate; falls back to a normalized
    /// lerp where the two are nearly one rotation.</summary>
    public static Quat Slerp(Quat q0, Quat q1, double s)
    {
        var cos = Dot(q0, q1);
        var end = q1;
        // q and -q are one rotation; flipping the end keeps the blend on the shorter arc.
        if (cos < 0) { cos = -cos; end = new Quat(-q1.W, -q1.X, -q1.Y, -q1.Z); }
        // The clamp keeps rounding slightly above 1 from turning Acos into NaN.
        var theta = Math.Acos(Math.Min(1, cos));
        // Near theta 0, sin(theta) would divide by almost nothing, so a renormalized linear blend
        // is used.
        if (theta < 1e-6)
        {
            var a = 1 - s;
            var w = a * q0.W + s * end.W; var x = a * q0.X + s * end.X;
            var y = a * q0.Y + s * end.Y; var z = a * q0.Z + s * end.Z;
            var n = Math.Sqrt(w * w + x * x + y * y + z * z);
            return new Quat(w / n, x / n, y / n, z / n);
        }
        var sin = Math.Sin(theta);
        var k0 = Math.Sin((1 - s) * theta) / sin;
        var k1 = Math.Sin(s * theta) / sin;
        return new Quat(k0 * q0.W + k1 * end.W, k0 * q0.X + k1 * end.X,
            k0 * q0.Y + k1 * end.Y, k0 * q0.Z + k1 * end.Z);
    }
}
