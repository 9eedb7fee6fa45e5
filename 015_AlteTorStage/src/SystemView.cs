using System;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// Everything about where the camera is and what it can show, for the whole of
/// one system laid out by <see cref="SystemDisplay"/>: the body it is looking
/// at, its moons, and the orbit path of any moon it is near, all moving true
/// through the body's own curve and the star's curve above it.
/// </summary>
public sealed class SystemView {
    /// <summary>A moon closer than this many pixels falls behind its body.</summary>
    public const double HiddenUnderPx = 4;

    /// <summary>A moon this many pixels across is drawn in full.</summary>
    public const double ShownFromPx = 16;

    /// <summary>An orbit this close to behind its body has already gone.</summary>
    public const double OrbitHiddenUnderPx = 6;

    /// <summary>
    /// An orbit this long is drawn in full. Held a little above <see cref="ShownFromPx"/>
    /// because a path is read by its length rather than its width, and below
    /// the point where dots and dashes run into a line.
    /// </summary>
    public const double OrbitShownFromPx = 24;

    /// <summary>
    /// Passes spent making "this body at this radius" consistent with "this
    /// body at this offset". An offset's true length changes where the star's
    /// curve puts it, which changes the offset, which changes the length: each
    /// pass closes more of the remaining gap.
    /// </summary>
    public const int FollowPasses = 3;

    private readonly SystemDisplay _display;
    private readonly double _starRadius;
    private readonly ZoomSpace _space;

    /// <summary>
    /// A view of one system, described by where its central star is and how
    /// big it is, then laid out once for display.
    /// </summary>
    /// <param name="star">The central star's place in the simulation.</param>
    /// <param name="starRadiusM">Its physical radius in metres.</param>
    /// <param name="display">The laid-out system it is viewing.</param>
    public SystemView(SplitLocation star, double starRadiusM, SystemDisplay display) {
        ArgumentNullException.ThrowIfNull(display);
        Star = star;
        _starRadius = starRadiusM;
        _display = display;
        _space = new(display, starRadiusM);
    }

    /// <summary>The central star, as the simulation places it: the system's barycentre.</summary>
    public SplitLocation Star { get; }

    /// <summary>Where the eye is. Default until the first <see cref="Update"/>.</summary>
    public SplitLocation Eye { get; private set; }

    /// <summary>How many things the zoom space lays out.</summary>
    public int Count => _space.Count;

    /// <summary>
    /// Lays the system out for an eye and a set of true positions, which is also
    /// the whole of what it costs to be told something that moves things.
    /// </summary>
    /// <param name="eye">Where the camera is.</param>
    /// <param name="truePositions">Every body's place in the simulation.</param>
    public void Update(SplitLocation eye, ReadOnlySpan<Double3> truePositions) {
        Eye = eye;
        // The space works in offsets from the star, never in absolute locations.
        _space.Update(eye.OffsetFrom(Star), truePositions);
    }

    /// <summary>
    /// Sets where the camera is and places it.
    /// </summary>
    /// <param name="rig">The controls.</param>
    /// <param name="seconds">Eased wall time this frame, spent once.</param>
    /// <param name="focus">The body it follows: -1 for the star.</param>
    /// <param name="truePositions">Every body's true place this frame.</param>
    public CameraPose Follow(OrbitRig rig, double seconds, int focus, ReadOnlySpan<Double3> truePositions) {
        ArgumentNullException.ThrowIfNull(rig);
        // The focus's drawn place before the eye moves, so the loop can measure how far the
        // re-layout shifts it.
        var held = LocationOf(focus);
        var pose = rig.Update(seconds, held);
        // Laying out for the new eye can move where the focus is drawn. Each pass carries the
        // camera along by that shift.
        Update(pose.Eye, truePositions);
        for (var pass = 0; pass < FollowPasses; pass++) {
            var moved = LocationOf(focus);
            var step = moved.OffsetFrom(held);
            // No shift means the layout has settled and further passes would change nothing.
            if (step == Double3.Zero) {
                break;
            }

            held = moved;
            // Bounded by FollowPasses, so any gap still open after the last pass is left for the
            // next frame.
            pose = rig.Follow(step);
            Update(pose.Eye, truePositions);
        }

        return pose;
    }

    /// <summary>Where a body is drawn, from its index with -1 for the central star.</summary>
    public SplitLocation LocationOf(int index) => Star.Plus(_space.Drawn(index));

    /// <summary>
    /// A body's drawn place relative to the camera.
    /// </summary>
    public Double3 Relative(int index) => LocationOf(index).OffsetFrom(Eye);

    /// <summary>Where a body orbits, from the camera, at its drawn distance.</summary>
    public Double3 OrbitCentre(int index) => Relative(_display.Bodies[index].Parent);

    /// <summary>The radius the body's own orbit path is drawn at.</summary>
    public double OrbitRadius(int index) {
        var body = _display.Bodies[index];
        // The radius goes through the parent's curve, or through SystemCurve for parent -1, so the
        // path agrees with Compress.
        return _space.CircleRadius(body.Parent, body.OrbitRadiusM);
    }

    /// <summary>
    /// The distance from the eye to the nearest surface of the star or any body,
    /// never negative: it bottoms out at zero when the eye is within a radius.
    /// </summary>
    public double NearestSurface {
        get {
            // Inside a radius counts as touching, so no term is ever negative.
            var distance = Math.Max(0, Relative(-1).Length - _starRadius);
            for (var i = 0; i < Count; i++) {
                distance = Math.Min(distance, Math.Max(0, Relative(i).Length - _display.Bodies[i].RadiusM));
            }

            return distance;
        }
    }

    /// <summary>
    /// How visible a body is, from zero to one at this view's pixel scale, by
    /// how large the star's curve and its parent's curve appear.
    /// </summary>
    public double Visibility(int index, double pxPerRadian) {
        if (index < 0) {
            // The star itself is always fully visible.
            return 1;
        }

        // Every body fades with how large the system's curve looks. A moon is further multiplied
        // by its parent's curve, so it never shows more than the ring it sits in.
        var seen = Shown(Relative(-1), _display.SystemCurve.Radius, pxPerRadian);
        var parent = _display.Bodies[index].Parent;
        // A parent without a curve adds no factor.
        if (parent >= 0 && _display.CurveAround(parent) is { } curve) {
            seen *= Shown(Relative(parent), curve.Radius, pxPerRadian);
        }

        return seen;
    }

    /// <summary>
    /// How much of a body's orbit path is drawn, from zero to one.
    /// </summary>
    public double OrbitVisibility(int index, double pxPerRadian) =>
        Visibility(index, pxPerRadian) *
        Smoothstep.Between(
            OrbitHiddenUnderPx,
            OrbitShownFromPx,
            AngularRadius(OrbitCentre(index), OrbitRadius(index)) * pxPerRadian);

    /// <summary>
    /// The angle a sphere is seen at from where it is, in radians, held at
    /// ninety degrees once the eye is within it.
    /// </summary>
    public static double AngularRadius(Double3 relative, double radius) {
        var distance = relative.Length;
        // Also keeps the Asin argument at or below one. For example, radius 1 at distance 2 gives
        // asin 0.5 ≈ 0.52 rad, or about 524 px at 1000 px per radian.
        return distance <= radius ? Math.PI / 2 : Math.Asin(radius / distance);
    }

    /// <summary>
    /// Zero below 4 px across, one from 16 px.
    /// </summary>
    private static double Shown(Double3 centre, double radius, double pxPerRadian) =>
        Smoothstep.Between(HiddenUnderPx, ShownFromPx, AngularRadius(centre, radius) * pxPerRadian);
}
