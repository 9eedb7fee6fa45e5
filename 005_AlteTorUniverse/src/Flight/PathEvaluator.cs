/*
 * Turns a flight path segment and a universal time in milliseconds into a PathState. The state
 * holds the craft's absolute position and velocity, the frame it is reported against, its state
 * relative to that frame's body, gravity, thrust, engine and RCS flags, and the felt acceleration.
 * PathEvaluator.At picks an evaluator by segment type. Most evaluators build a state relative to a
 * body and pass it to Near or PlacedBy, which add that body's state at the same instant. Proximity
 * segments get a port offset in LVLH axes from ProximityProfile, and InLvlh carries that offset
 * into the station body's frame. Holds keep a fixed offset and report as felt the acceleration
 * needed beyond what their frame already undergoes.
 */
namespace AlteTor.Universe.Flight;

/// <summary>Evaluates a timed segment of a path at a universal time in
/// milliseconds.</summary>
public static class PathEvaluator
{
    public static PathState At(TimedSegment segment, double t, IFlightWorld world, string system)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(world);
        // tau is seconds since the segment start, because t and T0 are in milliseconds: t = 65000
        // with T0 = 5000 gives tau = 60.
        double tau = (t - segment.T0) / 1000d;
        switch (segment)
        {
            case AttachedSegment attached:
                return AttachedAt(attached, t, world);
            case DockedSegment docked:
            {
                // A docked craft sits exactly at the port with zero LVLH rate, so it shares the
                // station's motion, including InLvlh's rotation term.
                var point = InLvlh(world, docked.Station, t, world.Port(docked.Station, docked.Port), Double3.Zero);
                return Near(world, t, point.Frame, point.Rel);
            }
            case KnotsSegment knots:
                return KnotsAt(knots, t, world);
            case CircularSegment circular:
                return Near(world, t, circular.Frame, circular.Orbit.At(tau));
            case KeplerSegment kepler:
            {
                // The start state R0, V0 is propagated under Mu for tau seconds, relative to the
                // segment frame's body.
                ConicState conic = KeplerCoast.At(kepler.R0, kepler.V0, kepler.Mu, tau);
                return Near(world, t, kepler.Frame, new StateVector(conic.R, conic.V));
            }
            case TorchSegment torch:
                return TorchAt(torch, t, world, system);
            case HoldSegment hold:
                return HoldAt(hold, t, world, system);
            case StationKeepSegment keep:
                // Station keeping is evaluated exactly like a hold in a Body frame.
                return HeldAtBody(world, system, t, keep.Body, keep.Offset);
            case ProximitySegment proximity:
            {
                var state = proximity.Profile.At(world.Port(proximity.Station, proximity.Port), tau);
                var point = InLvlh(world, proximity.Station, t, state.Rho, state.RhoDot);
                // RCS is flagged while the craft is not latched, and the profile's acceleration is
                // reported as felt.
                return Near(world, t, point.Frame, point.Rel, rcs: !state.Latched, felt: state.Accel);
            }
            default:
                throw new ArgumentException("no evaluator for a " + segment.GetType().Name, nameof(segment));
        }
    }

    /// <summary>
    /// rel is taken as relative to the body named by frame, and that body's state at t is added;
    /// gravity stays null.
    /// </summary>
    private static PathState Near(IFlightWorld world, double t, string frame, StateVector rel,
        Double3? thrust = null, bool engine = false, bool rcs = false, double felt = 0d) =>
        PlacedBy(world.BodyState(frame, t), frame, rel, null, thrust, engine, rcs, felt);

    /// <summary>
    /// The path acceleration is always zero here, unlike in TorchAt.
    /// </summary>
    private static PathState PlacedBy(StateVector body, string frame, StateVector rel, Double3? gravity = null,
        Double3? thrust = null, bool engine = false, bool rcs = false, double felt = 0d) =>
        new(body.R + rel.R, body.V + rel.V, frame, rel, Double3.Zero, gravity, thrust, engine, rcs, felt);

    private static PathState AttachedAt(AttachedSegment segment, double t, IFlightWorld world)
    {
        SurfaceFrame surface = world.SurfaceFrame(segment.Body, t);
        double radius = world.Radius(segment.Body);
        double cosLat = Math.Cos(segment.Lat);
        // Latitude and longitude become a unit vector with Y toward the pole: lat 0, lon 0 gives
        // (1, 0, 0); lon 90° gives (0, 0, -1); lat 90° gives (0, 1, 0).
        var local = new Double3(cosLat * Math.Cos(segment.Lon), Math.Sin(segment.Lat), -cosLat * Math.Sin(segment.Lon));
        Double3 r = Vec3.InBasis(surface.X, surface.Y, surface.Z, local) * radius;
        // The velocity is the rigid-rotation velocity spin × r, so the site moves with the
        // surface.
        var rel = new StateVector(r, Double3.Cross(surface.Spin, r));
        // The felt acceleration is mu / radius², the gravity magnitude at the surface radius.
        return Near(world, t, segment.Body, rel, felt: world.Mu(segment.Body) / (radius * radius));
    }

    private static PathState KnotsAt(KnotsSegment segment, double t, IFlightWorld world)
    {
        KnotShape shape = world.Shape(segment.Shape);
        // s is time on the shape's own timeline, so a segment can start partway into a shape at
        // TShape0.
        double s = segment.TShape0 + (t - segment.T0) / 1000d;
        // With 5 knots spaced 2 s apart, end is 8.
        double end = (shape.Knots.Count - 1) * shape.Spacing;
        KnotState state;
        bool engine;
        if (s > end)
        {
            // Past the last knot the craft coasts on its final velocity.
            KnotState last = shape.At(end);
            // Continuing the example, s = 10 coasts 2 s: the position is last.R + last.V × 2, with
            // zero thrust and throttle.
            double coast = s - end;
            state = new KnotState(
                new Double3(last.R.X + last.V.X * coast, last.R.Y + last.V.Y * coast, last.R.Z + last.V.Z * coast),
                last.V, Double3.Zero, 0d);
            engine = false;
        }
        else
        {
            state = shape.At(s);
            // The engine counts as on only for a positive throttle, and the felt value is the
            // throttle then, zero otherwise.
            engine = state.Throttle > 0d;
        }
        Basis basis = segment.Basis;
        // Basis.Place maps shape-local vectors into the segment frame before the frame body's
        // state is added.
        return Near(world, t, segment.Frame, new StateVector(basis.Place(state.R), basis.Place(state.V)),
            basis.Place(state.Thrust), engine, false, engine ? state.Throttle : 0d);
    }

    private static PathState TorchAt(TorchSegment segment, double t, IFlightWorld world, string system)
    {
        TorchState state = segment.Leg.At((t - segment.T0) / 1000d);
        // The frame starts as the system's star; every display frame whose FromUt is not after t
        // replaces it, so the last such entry in list order wins.
        string frame = world.Star(system);
        IReadOnlyList<DisplayFrame> frames = segment.DisplayFrames;
        for (int index = 0; index < frames.Count; index++)
        {
            if (frames[index].FromUt <= t)
                frame = frames[index].Body;
        }
        StateVector body = world.BodyState(frame, t);
        Double3 gravity = Gravity.At(world, system, state.R, t, null);
        // The leg's R is an absolute position, so the relative state subtracts the body's state.
        // Burning, felt is the non-gravitational part |APath - gravity|; coasting, it is the
        // gravity magnitude and RCS is flagged.
        return new PathState(state.R, state.V, frame, new StateVector(state.R - body.R, state.V - body.V),
            state.APath, gravity, null, state.Burning, !state.Burning,
            state.Burning ? (state.APath - gravity).Length : gravity.Length);
    }

    private static LvlhPoint InLvlh(IFlightWorld world, string station, double t, Double3 rho, Double3 rhoDot)
    {
        Lvlh lvlh = Lvlh.Of(world, station, t);
        Double3 offset = lvlh.FromLvlh(rho);
        // The velocity adds Omega × offset because the LVLH axes turn, so a fixed rho still moves
        // in the body frame.
        var rel = new StateVector(lvlh.Station.R + offset,
            lvlh.Station.V + lvlh.FromLvlh(rhoDot) + Double3.Cross(lvlh.Omega, offset));
        // The result is relative to the station's body; callers add that body's state.
        return new LvlhPoint(world.StationBody(station), rel, lvlh, offset);
    }

    private static PathState HeldInSystem(IFlightWorld world, string system, double t, Double3 offset)
    {
        Double3 gravity = Gravity.At(world, system, offset, t, null);
        string star = world.Star(system);
        // With no frame acceleration to subtract, the felt acceleration is the full gravity
        // magnitude.
        return PlacedBy(world.BodyState(star, t), star, new StateVector(offset, Double3.Zero),
            gravity, null, false, true, gravity.Length);
    }

    private static PathState HeldInLvlh(IFlightWorld world, string system, double t, string station, Double3 offset)
    {
        LvlhPoint point = InLvlh(world, station, t, offset, Double3.Zero);
        StateVector body = world.BodyState(point.Frame, t);
        Double3 gravity = Gravity.At(world, system, body.R + point.Rel.R, t, null);
        Double3 atStation = Gravity.At(world, system, body.R + point.Lvlh.Station.R, t, null);
        // Omega × (Omega × offset) is the centripetal acceleration that a point fixed in the
        // rotating LVLH frame needs.
        Double3 centripetal = Double3.Cross(point.Lvlh.Omega, Double3.Cross(point.Lvlh.Omega, point.Offset));
        // The felt acceleration is what gravity leaves after the station's own gravity and the
        // centripetal term; at the station itself the offset is zero and so is felt.
        return PlacedBy(body, point.Frame, point.Rel, gravity, null, false, true,
            (gravity - (atStation + centripetal)).Length);
    }

    private static PathState HeldAtBody(IFlightWorld world, string system, double t, string body, Double3 offset)
    {
        StateVector state = world.BodyState(body, t);
        Double3 r = state.R + offset;
        // The body is passed to Gravity.At, and its own pull is added through Gravity.PullOf.
        Double3 gravity = Gravity.At(world, system, r, t, body) + Gravity.PullOf(world, body, r, t);
        Double3 atBody = Gravity.At(world, system, state.R, t, body);
        // The felt acceleration is the craft's gravity minus Gravity.At at the body's centre, the
        // acceleration the body carries along.
        return PlacedBy(state, body, new StateVector(offset, Double3.Zero), gravity, null, false, true,
            (gravity - atBody).Length);
    }

    /// <summary>
    /// A FrameKind outside the three handled here throws.
    /// </summary>
    private static PathState HoldAt(HoldSegment segment, double t, IFlightWorld world, string system) =>
        segment.Frame.Kind switch
        {
            FrameKind.System => HeldInSystem(world, system, t, segment.Offset),
            FrameKind.Lvlh => HeldInLvlh(world, system, t, segment.Frame.Target, segment.Offset),
            FrameKind.Body => HeldAtBody(world, system, t, segment.Frame.Target, segment.Offset),
            _ => throw new ArgumentException($"a path hold has no frame {segment.Frame}", nameof(segment)),
        };

    /// <summary>
    /// Frame is the station's body, and Offset is rho rotated out of LVLH axes, kept for
    /// HeldInLvlh's centripetal term.
    /// </summary>
    private readonly record struct LvlhPoint(string Frame, StateVector Rel, Lvlh Lvlh, Double3 Offset);
}

/// <summary>Proximity motion in a station's LVLH frame: the offset and its rate,
/// the acceleration applied, and whether the craft is latched to the port.</summary>
public readonly record struct ProximityState(Double3 Rho, Double3 RhoDot, double Accel, bool Latched);

/// <summary>An approach to or a departure from a port, given by its kind and
/// its parameters.</summary>
public sealed record ProximityProfile(ProximityKind Kind, IReadOnlyList<double> Params)
{
    /// <summary>The proximity state <paramref name="tau"/> seconds into the
    /// segment.</summary>
    public ProximityState At(Double3 port, double tau) => Kind switch
    {
        ProximityKind.Arrival => ArrivalAt(port, tau),
        _ => DepartureAt(port, tau),
    };

    /// <summary>The three instants, in seconds on the segment's timeline, at
    /// which the profile changes phase; the last is when it comes to rest.</summary>
    public (double, double, double) Marks(Double3 port)
    {
        if (Kind == ProximityKind.Arrival)
        {
            // Marks repeats ArrivalAt's phase arithmetic, so each mark falls where that evaluator
            // changes phase.
            var (range, closing, tAttn, mass, a, ts) = (Param(0), Param(1), Param(2), Param(3), Param(4), Param(5));
            double r0 = range - 0.5 * closing * tAttn * tAttn;
            double rt = (r0 + a) * Math.Exp(-ts / mass) - a;
            double c0 = (rt + a) / mass;
            // With range 100, closing 0.02, tAttn 10, mass 50, a 1 and ts 50: r0 = 99, rt ≈ 35.79
            // and c0 ≈ 0.736, giving marks 10, 60 and about 108.6.
            return (tAttn, tAttn + ts, tAttn + ts + rt / c0);
        }
        var (begin, start, depth, grace) = (Param(0), Param(1), Param(2), Param(3));
        double windUp = start / depth;
        var from = new Double3(port.X, port.Y - start, port.Z);
        double distance = (new Double3(Param(4), Param(5), Param(6)) - from).Length;
        // The transfer to the target takes 2√(distance/grace), as in DepartureAt.
        return (begin, begin + windUp, begin + windUp + 2d * Math.Sqrt(distance / grace));
    }

    // [initial range, closing rate, delay, mass, Vj, burn]
    private ProximityState ArrivalAt(Double3 port, double tau)
    {
        var (range, closing, tAttn, mass, a, ts) = (Param(0), Param(1), Param(2), Param(3), Param(4), Param(5));
        if (tau < tAttn)
            return Behind(port, range - 0.5 * closing * tau * tau, closing * tau, closing);
        double r0 = range - 0.5 * closing * tAttn * tAttn;
        if (tau < tAttn + ts)
        {
            // The exponential's time constant is mass; the range is r - a, so it tends toward -a,
            // with rate r/mass and acceleration r/mass².
            double r = (r0 + a) * Math.Exp(-(tau - tAttn) / mass);
            return Behind(port, r - a, r / mass, r / (mass * mass));
        }
        double rt = (r0 + a) * Math.Exp(-ts / mass) - a;
        // rt and c0 are the range and rate where the exponential phase ends; the craft then closes
        // at the constant rate c0.
        double c0 = (rt + a) / mass;
        double u = tau - tAttn - ts;
        // The range reaches zero at u = rt / c0, after which the craft is latched at the port.
        return u < rt / c0 ? Behind(port, rt - c0 * u, c0, 0d) : new ProximityState(port, Double3.Zero, 0d, true);
    }

    // [begin, back-off distance, back-off speed, acceleration, x_f, y_f, z_f]
    private ProximityState DepartureAt(Double3 port, double tau)
    {
        var (begin, start, depth, grace) = (Param(0), Param(1), Param(2), Param(3));
        if (tau < begin)
            return new ProximityState(port, Double3.Zero, 0d, true);
        double windUp = start / depth;
        if (tau < begin + windUp)  // back away from the port at constant speed
        {
            // A negative closing rate means motion along -Y, away from the port.
            return Behind(port, depth * (tau - begin), -depth, 0d);
        }
        // from is the point start metres behind the port, where the back-off ends.
        var from = new Double3(port.X, port.Y - start, port.Z);
        var along = new Double3(Param(4), Param(5), Param(6)) - from;
        double distance = along.Length;
        // half is the time to cover half the distance at acceleration grace, since ½·grace·half² =
        // distance/2.
        double half = Math.Sqrt(distance / grace);
        double t = tau - begin - windUp;
        // The negated test sends a NaN time to the rest branch too. A zero distance gives half =
        // 0, so the rest branch is taken and covered / distance never divides by zero.
        if (!(t < 2d * half))
            return new ProximityState(from + along, Double3.Zero, 0d, false);
        // Accelerate for the first half, decelerate for the second.
        double covered, speed;
        if (t < half)
        {
            // For distance 8 and grace 2, half is 2; at t = 1, covered is 1 and speed 2.
            covered = 0.5 * grace * t * t;
            speed = grace * t;
        }
        else
        {
            double left = 2d * half - t;
            // At t = 3, left is 1, covered is 7 and speed is 2, mirroring the first half.
            covered = distance - 0.5 * grace * left * left;
            speed = grace * left;
        }
        return new ProximityState(from + along * (covered / distance), along * (speed / distance), grace, false);
    }

    // A range r behind the port lies along -Y from it; closing is along +Y.
    private static ProximityState Behind(Double3 port, double r, double closing, double accel) =>
        new(new Double3(port.X, port.Y - r, port.Z), new Double3(0d, closing, 0d), accel, false);

    // An undeclared parameter reads as NaN, a number that propagates through
    // every formula it enters and so fails loudly where it lands, pointing at
    // its own cause; a zero, the ordinary default, would let the formula
    // through and surfaced later as a divide by zero or an era that never ends.
    private double Param(int index) => index < Params.Count ? Params[index] : double.NaN;
}

/// <summary>An attitude given by the direction the nose faces and the direction
/// that is up.</summary>
public readonly record struct Attitude(Double3 Nose, Double3 Up);
