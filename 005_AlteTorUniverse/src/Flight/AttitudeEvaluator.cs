/*
 * Turns an attitude segment and one instant's inputs into nose and up vectors, plus a flag for
 * accelerating rotation. At dispatches on the segment's type. Holds keep a nose and up fixed in a
 * system, LVLH or surface frame. Slews sample a planned rotation profile. Tracks take the nose
 * from thrust or velocity and then choose the up vector. Only slews and rolling ascent tracks can
 * report accelerating.
 */
namespace AlteTor.Universe.Flight
{
    using System;

    public static class AttitudeEvaluator
    {
        public static AttitudeState At(AttitudeSegment segment, AttitudeInputs inputs)
        {
            ArgumentNullException.ThrowIfNull(segment);
            switch (segment)
            {
                case AttitudeHold hold:
                    return new AttitudeState(HoldAt(hold, inputs.T, inputs.World), Rcs: false);
                case AttitudeSlew slew:
                    {
                        // The slew is planned afresh on every call. The time since T0 is divided
                        // by 1000 before the profile is sampled, and the profile's Accelerating
                        // flag becomes Rcs.
                        var s = Slew.Plan(slew.From, slew.To, slew.Omega, slew.Alpha).At((inputs.T - slew.T0) / 1000.0);
                        return new AttitudeState(s.Attitude, s.Accelerating);
                    }
                case AttitudeTrack track:
                    return TrackAt(track, inputs);
                default:
                    throw new ArgumentException("no evaluator for a " + segment.GetType().Name, nameof(segment));
            }
        }

        /// <summary>
        /// Removes a's component along the unit nose and rescales the rest, giving an up vector at
        /// a right angle to the nose; with nose (1,0,0) and a (1,1,0), the result is (0,1,0).
        /// </summary>
        private static Double3 OffNose(Double3 a, Double3 nose) => Vec3.Unit(a - nose * Double3.Dot(nose, a));

        private static Attitude HoldAt(AttitudeHold hold, double t, IFlightWorld world)
        {
            // Nose and Up are used as stored, mapped out of the target's LVLH frame at t, or
            // passed through Vec3.InBasis with the target's surface axes at t.
            switch (hold.Frame.Kind)
            {
                case FrameKind.System:
                    return new Attitude(hold.Nose, hold.Up);
                case FrameKind.Lvlh:
                    {
                        var l = Lvlh.Of(world, hold.Frame.Target, t);
                        return new Attitude(l.FromLvlh(hold.Nose), l.FromLvlh(hold.Up));
                    }
                case FrameKind.Surface:
                    {
                        var f = world.SurfaceFrame(hold.Frame.Target, t);
                        return new Attitude(
                            Vec3.InBasis(f.X, f.Y, f.Z, hold.Nose),
                            Vec3.InBasis(f.X, f.Y, f.Z, hold.Up));
                    }
                default:
                    throw new ArgumentException($"an attitude hold has no frame {hold.Frame}", nameof(hold));
            }
        }

        private static Double3 TrackNoseOf(AttitudeTrack track, AttitudeInputs at)
        {
            switch (track.Nose)
            {
                case TrackNose.Thrust:
                    // Subtracting gravity from the path acceleration leaves the acceleration not
                    // due to gravity, and the nose points along it.
                    return Vec3.Unit(at.Path.APath - at.GravityAtShip());
                case TrackNose.Knots:
                    // Uses the path's Thrust direction when there is one and its unit vector is
                    // not all zero; otherwise falls back to prograde.
                    if (at.Path.Thrust is { } th)
                    {
                        var pointing = Vec3.Unit(th);
                        if (pointing.X != 0 || pointing.Y != 0 || pointing.Z != 0) return pointing;
                    }

                    return Vec3.Unit(at.Path.Rel.V);
                case TrackNose.Prograde:
                    return Vec3.Unit(at.Path.Rel.V);
                case TrackNose.Retrograde:
                    return -Vec3.Unit(at.Path.Rel.V);
                default:
                    throw new ArgumentException($"a track has no nose {track.Nose}", nameof(track));
            }
        }

        private static AttitudeState AscentAt(AscentUp ascent, Double3 nose, AttitudeInputs at)
        {
            // East is perpendicular to both the nose and the plane normal, and nose × east
            // completes the set, so the up built below is east turned by phi about the nose.
            var east = Vec3.Unit(Double3.Cross(nose, ascent.Normal));
            var phi = ascent.PhiPad;
            var accelerating = false;
            if (ascent.RollT0 is { } t0 && at.T >= t0)
            {
                var target = Math.Abs(ascent.PhiPad);
                // From RollT0 on, the roll winds phi from PhiPad toward zero at half the flight's
                // rate, keeping PhiPad's sign; with PhiPad -0.6 and the profile having turned 0.2,
                // phi is -0.4.
                var u = TurnProfile.Of(target, at.Flight.Omega / 2, at.Flight.Alpha).At((at.T - t0) / 1000.0);
                var left = target - u.Angle;
                phi = ascent.PhiPad < 0 ? -left : left;
                accelerating = u.Accelerating;
            }

            var up = Double3.Cross(nose, east);
            var (c, s) = (Math.Cos(phi), Math.Sin(phi));
            return new AttitudeState(
                new Attitude(nose, new Double3(east.X * c + up.X * s, east.Y * c + up.Y * s, east.Z * c + up.Z * s)),
                accelerating);
        }

        private static AttitudeState TrackAt(AttitudeTrack track, AttitudeInputs at)
        {
            var nose = TrackNoseOf(track, at);
            switch (track.Up)
            {
                case TrackUp.RadialOut:
                    return new AttitudeState(new Attitude(nose, OffNose(Vec3.Unit(at.Path.Rel.R), nose)), false);
                case TrackUp.Ref:
                    if (track.Ref is not { } refDirection)
                    {
                        throw new ArgumentException("a ref track needs its reference", nameof(track));
                    }

                    return new AttitudeState(new Attitude(nose, OffNose(refDirection, nose)), false);
                case TrackUp.Ascent:
                    if (track.Ascent is not { } ascent)
                    {
                        throw new ArgumentException("an ascent track needs its plane", nameof(track));
                    }

                    return AscentAt(ascent, nose, at);
                default:
                    throw new ArgumentException($"a track has no up {track.Up}", nameof(track));
            }
        }
    }
}
