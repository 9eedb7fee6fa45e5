/*
 * Gives position and velocity on a circular orbit of the given radius and gravitational parameter,
 * starting along Ref at tau zero and turning counterclockwise about Normal.
 */
namespace AlteTor.Universe.Flight
{
    using System;

    public readonly record struct CircularOrbit(double Radius, Double3 Normal, Double3 Ref, double Mu)
    {
        public StateVector At(double tau)
        {
            var e = Vec3.Unit(Ref);
            var p = Vec3.Unit(Double3.Cross(Vec3.Unit(Normal), e));
            var w = Math.Sqrt(Mu / (Radius * Radius * Radius));
            var turn = tau * w / (2 * Math.PI);
            // The whole turns are dropped before scaling, so the angle stays in [0, 2π); 2.25
            // turns give π/2.
            var ph = 2 * Math.PI * (turn - Math.Floor(turn));
            var (c, s) = (Math.Cos(ph), Math.Sin(ph));
            var r = Radius * w;
            return new StateVector(
                new Double3(
                    Radius * (c * e.X + s * p.X),
                    Radius * (c * e.Y + s * p.Y),
                    Radius * (c * e.Z + s * p.Z)),
                new Double3(
                    r * (c * p.X - s * e.X),
                    r * (c * p.Y - s * e.Y),
                    r * (c * p.Z - s * e.Z)));
        }

        /// <summary>
        /// Ref is r itself, so At(0) returns r's position; the speed comes from mu and the radius,
        /// not from v.
        /// </summary>
        public static CircularOrbit Through(Double3 r, Double3 v, double mu) =>
            new(r.Length, Vec3.Unit(Double3.Cross(r, v)), r, mu);
    }
}
