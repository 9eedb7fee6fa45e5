using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// An eased orbit view: an eye circling a focus at a distance tracked in log space.
/// </summary>
/// <remarks>
/// Pitch never crosses the pole, and the zoom clamps between the closest the focus
/// allows and the maximum distance.
/// </remarks>
public sealed class OrbitRig
{
    /// <summary>
    /// Kept short of a quarter turn (about 1.571), so the look always has a level part and the
    /// cross product with UnitY in PoseAround never collapses to zero.
    /// </summary>
    public const double PitchLimit = 1.45;
    public const double ClosestInRadii = 1.35;

    private double _yawTarget;
    private double _pitchTarget;
    private double _logDistanceTarget;
    private SplitLocation _flyFrom;
    private double _flightTurn;
    private double _flightZoom;
    private CameraPose _lastPose;
    private bool _hasFocus;
    private bool _reducedMotion;
    private double _closest;
    private bool _anchored;
    private Double3 _pivot;
    private Double3 _panAtAnchor;
    private double _distanceAtAnchor;
    private double _flyProgress = 1;

    public CameraControls Controls { get; set; } = CameraControls.Default;
    public CameraComfort Comfort { get; set; } = CameraComfort.Default;

    public double MaximumDistance { get; init; } = 1.41910957088712e+19;

    public OrbitRig(double yaw, double pitch, double distance, double focusRadius)
    {
        FocusRadius = Math.Max(0, focusRadius);
        Yaw = _yawTarget = yaw;
        Pitch = _pitchTarget = Math.Clamp(pitch, -PitchLimit, PitchLimit);
        // Clamped before the log, so the log is finite and positive. Yaw is never wrapped.
        LogDistance = _logDistanceTarget = Math.Log(ClampDistance(distance));
    }

    /// <summary>
    /// Take every change at once.
    /// </summary>
    public bool ReducedMotion
    {
        get => _reducedMotion;
        set
        {
            _reducedMotion = value;
            // Ends any flight in progress, so the focus jumps to its goal on the next Update.
            if (value) _flyProgress = 1;
        }
    }

    // The eased values the eye orbits with.
    public double Yaw { get; private set; }
    public double Pitch { get; private set; }
    public double LogDistance { get; private set; }
    public double Distance => Math.Exp(LogDistance);
    public double TargetDistance => Math.Exp(_logDistanceTarget);
    public double FocusRadius { get; private set; }

    /// <summary>
    /// The focus's offset from the location the rig follows, set by pans, flights and
    /// zoom anchors.
    /// </summary>
    public Double3 PanOffset { get; private set; }

    /// <summary>
    /// The largest of three floors. A focus radius of 100 gives 135, and a radius under about 14.8
    /// leaves the floor at 20.
    /// </summary>
    public double MinimumDistance => Math.Max(Math.Max(FocusRadius * ClosestInRadii, 20), _closest);

    /// <summary>
    /// Looser than the 1e-6 snap in Update, so the rig reads as still a frame or two before the
    /// values land exactly.
    /// </summary>
    public bool IsMoving => _flyProgress < 1
        || Math.Abs(Yaw - _yawTarget) > 1e-5
        || Math.Abs(Pitch - _pitchTarget) > 1e-5
        || Math.Abs(LogDistance - _logDistanceTarget) > 1e-5;

    /// <summary>
    /// Where the orbit would settle, not where it has got to: the targets the easing in
    /// Update is still on its way to.
    /// </summary>
    public OrbitView View => new(_yawTarget, _pitchTarget, TargetDistance,
        _anchored ? AnchoredPan(TargetDistance) : PanOffset);

    public void Orbit(double deltaYaw, double deltaPitch)
    {
        // Non-finite input is dropped, so NaN never reaches a target.
        if (!double.IsFinite(deltaYaw) || !double.IsFinite(deltaPitch)) return;

        var control = Controls;
        _yawTarget += deltaYaw * control.Orbit * (control.InvertHorizontal ? -1 : 1);
        _pitchTarget = Math.Clamp(_pitchTarget + deltaPitch * control.Orbit * (control.InvertVertical ? -1 : 1),
            -PitchLimit, PitchLimit);
    }

    /// <summary>
    /// Set the eye's direction from the focus outright, turning across at most half a
    /// turn rather than the long way round.
    /// </summary>
    public void LookFrom(double yaw, double pitch)
    {
        if (!double.IsFinite(yaw) || !double.IsFinite(pitch)) return;

        // The remainder lies in [-π, π]. With target 0.1 and yaw 6.2 it is about -0.18, so the
        // target becomes about -0.08 rather than 6.2.
        var turn = Math.IEEERemainder(yaw - _yawTarget, 2 * Math.PI);
        _yawTarget += turn;
        _pitchTarget = Math.Clamp(pitch, -PitchLimit, PitchLimit);
    }

    /// <summary>
    /// Turn toward a pitch at least fast enough to reach it within the given seconds.
    /// </summary>
    public void TurnPitchTo(double pitch, double seconds)
    {
        if (!double.IsFinite(pitch) || !(seconds > 0)) return;

        _pitchTarget = Math.Clamp(pitch, -PitchLimit, PitchLimit);
        // Max keeps a faster flight rate already in force. Covering 0.6 rad in 2 s asks at least
        // 0.3 rad/s.
        _flightTurn = Math.Max(_flightTurn, Math.Abs(_pitchTarget - Pitch) / seconds);
    }

    public void Zoom(double factor) => ZoomAt(factor, PanOffset);

    /// <summary>Zoom toward a pivot: the place kept fixed on screen while everything else scales about it.</summary>
    public void ZoomAt(double factor, Double3 pivot)
    {
        if (!(factor > 0 && double.IsFinite(factor)) || !IsFinite(pivot)) return;

        factor = Math.Pow(factor, Controls.Zoom);
        // The anchor records the eased pan and distance, not the targets, so AnchoredPan starts
        // from where the view is now.
        _anchored = true;
        _pivot = pivot;
        _panAtAnchor = PanOffset;
        _distanceAtAnchor = Distance;
        // Multiplies the target, so repeated zooms compound with one still pending.
        _logDistanceTarget = Math.Log(ClampDistance(Math.Exp(_logDistanceTarget) * factor));
    }

    /// <summary>
    /// Slide the focus level with the ground, as a user pan, scaled by the distance.
    /// </summary>
    /// <param name="right">Toward the eye's right, negative left.</param>
    /// <param name="forward">Along the look, level with the ground, negative back.</param>
    public void Pan(double right, double forward)
    {
        if (!double.IsFinite(right) || !double.IsFinite(forward)) return;

        right *= Controls.Pan;
        forward *= Controls.Pan;
        var pose = PoseAround(default);
        // Only the level parts of the look and the right are used, so pitch never tilts a pan.
        var look = new Double3(pose.Forward.X, 0, pose.Forward.Z).Normalized;
        var side = new Double3(pose.Right.X, 0, pose.Right.Z).Normalized;
        // Scaled by the eased distance: the same input covers more ground farther out.
        PanOffset += (side * right + look * forward) * Distance;
        // The pan ends the zoom anchor; the rest of the zoom eases with the pan left as it is.
        _anchored = false;
    }

    /// <summary>Fly toward a place: its framing distance and the closest a zoom may come.</summary>
    public void FlyTo(double radius, double distance, double closest = 0) =>
        BeginFlight(radius, closest, Double3.Zero, distance);

    /// <summary>Fly back to a recorded view.</summary>
    public void FlyBack(OrbitView view, double radius, double closest = 0)
    {
        if (!double.IsFinite(view.Yaw) || !double.IsFinite(view.Pitch) || !double.IsFinite(view.Distance)
            || !IsFinite(view.Pan)) return;

        BeginFlight(radius, closest, view.Pan, view.Distance);
        LookFrom(view.Yaw, view.Pitch);
    }

    private void BeginFlight(double radius, double closest, Double3 pan, double distance)
    {
        // A flight animates only once Update has produced a pose and motion is not reduced.
        // Progress 0 tells the next Update to set the flight rates.
        _flyFrom = _hasFocus ? _lastPose.Focus : default;
        _flyProgress = !_reducedMotion && _hasFocus ? 0 : 1;
        FocusRadius = Math.Max(0, radius);
        _closest = Math.Max(0, closest);
        PanOffset = pan;
        _anchored = false;
        _logDistanceTarget = Math.Log(ClampDistance(distance));
        // Under reduced motion the distance snaps here; yaw and pitch snap in Update, where blend
        // is 1 and the step is unlimited.
        if (_reducedMotion) LogDistance = _logDistanceTarget;
    }

    /// <summary>
    /// Take over a new focus without moving the eye: the distance becomes the new focus's
    /// depth along the look, the pending zoom is kept, and the pan places the look point
    /// where the eye already looks.
    /// </summary>
    public void HandOver(SplitLocation focus, double radius, double closest = 0)
    {
        FocusRadius = Math.Max(0, radius);
        _closest = Math.Max(0, closest);
        _anchored = false;
        _flyProgress = 1;
        // Before the first Update there is no pose to keep, so only the pan resets.
        if (!_hasFocus)
        {
            PanOffset = Double3.Zero;
            return;
        }

        // The pending zoom is kept as a log ratio. Eased 100 with target 200 and a new depth of 50
        // gives a target of 100, before the clamp.
        var zoomAhead = _logDistanceTarget - LogDistance;
        // A focus behind the eye has a negative depth, which the clamp raises to MinimumDistance.
        var depth = ClampDistance(Double3.Dot(focus.OffsetFrom(_lastPose.Eye), _lastPose.Forward));
        LogDistance = Math.Log(depth);
        _logDistanceTarget = Math.Log(ClampDistance(Math.Exp(LogDistance + zoomAhead)));
        PanOffset = _lastPose.Eye.Plus(_lastPose.Forward * depth).OffsetFrom(focus);
    }

    /// <summary>Place the eye from a recorded view at once.</summary>
    public void Place(double yaw, double pitch, double distance)
    {
        if (!double.IsFinite(yaw) || !double.IsFinite(pitch) || !double.IsFinite(distance)) return;

        Yaw = _yawTarget = yaw;
        Pitch = _pitchTarget = Math.Clamp(pitch, -PitchLimit, PitchLimit);
        LogDistance = _logDistanceTarget = Math.Log(ClampDistance(distance));
        PanOffset = Double3.Zero;
        _anchored = false;
        _flyProgress = 1;
        _flightTurn = _flightZoom = 0;
    }

    /// <param name="view">A recorded view: its pan comes with it.</param>
    public void Place(OrbitView view)
    {
        if (!double.IsFinite(view.Yaw) || !double.IsFinite(view.Pitch) || !double.IsFinite(view.Distance)
            || !IsFinite(view.Pan)) return;

        Place(view.Yaw, view.Pitch, view.Distance);
        PanOffset = view.Pan;
    }

    /// <summary>Advance the eases and return the pose around the followed location.</summary>
    public CameraPose Update(double seconds, SplitLocation focusLocation)
    {
        // An effect loop's stall must not become a view lurch.
        var elapsed = double.IsFinite(seconds) ? Math.Clamp(seconds, 0, 0.25) : 0;
        var comfort = Comfort;
        // Frame-rate independent easing. Rate 10 at 1/60 s gives a blend of about 0.154 of the
        // remaining gap.
        var blend = ReducedMotion || double.IsPositiveInfinity(comfort.EaseRate)
            ? 1 : 1 - Math.Exp(-elapsed * comfort.EaseRate);

        // A narrower closest reins an outer dolly; a wider one lets it go.
        _logDistanceTarget = Math.Log(ClampDistance(Math.Exp(_logDistanceTarget)));
        // Runs on the first Update of a flight only, so the whole turn and zoom fit in
        // FlightSeconds however large they are.
        if (_flyProgress == 0)
        {
            _flightTurn = Math.Max(Math.Abs(_yawTarget - Yaw), Math.Abs(_pitchTarget - Pitch)) / comfort.FlightSeconds;
            _flightZoom = Math.Abs(_logDistanceTarget - LogDistance) / comfort.FlightSeconds;
        }

        // The per-frame cap is the comfort limit or the flight rate, whichever is faster.
        var turnStep = Step(Math.Max(comfort.TurnLimit, _flightTurn), elapsed);
        var zoomStep = Step(Math.Max(comfort.ZoomLimit, _flightZoom), elapsed);

        Yaw += Math.Clamp((_yawTarget - Yaw) * blend, -turnStep, turnStep);
        Pitch += Math.Clamp((_pitchTarget - Pitch) * blend, -turnStep, turnStep);
        LogDistance += Math.Clamp((_logDistanceTarget - LogDistance) * blend, -zoomStep, zoomStep);

        // The snap lets the values equal their targets exactly, which the exact comparisons below
        // rely on.
        if (Math.Abs(Yaw - _yawTarget) < 1e-6) Yaw = _yawTarget;
        if (Math.Abs(Pitch - _pitchTarget) < 1e-6) Pitch = _pitchTarget;
        if (Yaw == _yawTarget && Pitch == _pitchTarget) _flightTurn = 0;

        if (Math.Abs(LogDistance - _logDistanceTarget) < 1e-6)
        {
            LogDistance = _logDistanceTarget;
            _flightZoom = 0;
        }

        if (_anchored)
        {
            PanOffset = AnchoredPan(Distance);
            // The anchor holds until the distance lands on its target, which the snap above
            // guarantees.
            _anchored = !(LogDistance == _logDistanceTarget);
        }

        // From now on BeginFlight animates from the last focus.
        _hasFocus = true;
        var focus = focusLocation.Plus(PanOffset);
        if (_flyProgress < 1)
        {
            _flyProgress = Math.Min(1, _flyProgress + elapsed / comfort.FlightSeconds);
            // Eases from the old focus toward a goal that may still be moving, with smoothstep
            // over FlightSeconds.
            focus = SplitLocation.Toward(_flyFrom, focus, Smoothstep.Of(_flyProgress));
        }

        _lastPose = PoseAround(focus);
        return _lastPose;
    }

    /// <summary>
    /// Slide the pose along with a translation of the frame: both locations move by the
    /// same offset and the orientation stays put.
    /// </summary>
    public CameraPose Follow(Double3 offset)
    {
        // Keeps the last pose in the moved frame, so flights and HandOver measure from where the
        // eye now is.
        _lastPose = _lastPose.Moved(offset);
        return _lastPose;
    }

    /// <summary>
    /// The pan that puts the focus on a ray from the eye at the current focus depth; a
    /// ray not ahead of the eye keeps the current pan.
    /// </summary>
    public Double3 PivotAlong(Double3 direction)
    {
        var along = Double3.Dot(direction, _lastPose.Forward);
        // The negated test also turns away NaN.
        if (!(along > 1e-6)) return PanOffset;

        // Places the focus Distance / along down the ray, which lies Distance along the look. For
        // along 0.5 and distance 100, that is 200 down the ray.
        return PanOffset - _lastPose.Forward * Distance + direction * (Distance / along);
    }

    /// <summary>
    /// Infinity means no cap on the step.
    /// </summary>
    private double Step(double perSecond, double seconds) => ReducedMotion || double.IsPositiveInfinity(perSecond)
        ? double.PositiveInfinity : perSecond * seconds;

    private CameraPose PoseAround(SplitLocation focus)
    {
        var cosPitch = Math.Cos(Pitch);
        var toEye = new Double3(Math.Sin(Yaw) * cosPitch, Math.Sin(Pitch), Math.Cos(Yaw) * cosPitch);

        var eye = focus.Plus(toEye * Distance).Normalized();
        var forward = -toEye;
        var right = Double3.Cross(forward, Double3.UnitY).Normalized;
        var up = Double3.Cross(right, forward);
        return new CameraPose(focus, eye, forward, up, right);
    }

    /// <summary>
    /// Scales the pan about the pivot by the distance ratio. Pivot (10,0,0) and anchor pan zero at
    /// half the distance give (5,0,0).
    /// </summary>
    private Double3 AnchoredPan(double distance) => _pivot + (_panAtAnchor - _pivot) * (distance / _distanceAtAnchor);

    private static bool IsFinite(Double3 value) => double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);

    /// <summary>
    /// A non-finite distance, NaN included, becomes the maximum.
    /// </summary>
    private double ClampDistance(double distance) =>
        Math.Clamp(double.IsFinite(distance) ? distance : MaximumDistance, MinimumDistance, MaximumDistance);
}
