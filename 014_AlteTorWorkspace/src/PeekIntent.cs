namespace AlteTor.Workspace;

/// <summary>
/// The hover timing of peek.
/// </summary>
public sealed record PeekTiming
{
    public double RestSeconds { get; init; } = 0.3;      // dwell on the handle before it peeks
    public double RestSlack { get; init; } = 6;          // px the pointer may drift and still count as resting
    public double LeaveSeconds { get; init; } = 0.3;     // grace on the peeked rect before it collapses

    public static PeekTiming Default { get; } = new();
}

/// <summary>
/// The peek gesture: rest on a collapsed zone's handle and it peeks; leave the peeked rect and it
/// collapses; open a dialog or a menu for a zone and it peeks and holds while that stays open.
///
/// The engine owns the timing because it owns the model: a pointer drifting across the pane and
/// landing on a handle is not intent. The constructor fixes the layout over its lifetime.
/// </summary>
public sealed class PeekIntent(WindowLayout layout, PeekTiming? timing = null)
{
    private const double Tolerance = 1e-9;

    private readonly WindowLayout _layout = layout ?? throw new System.ArgumentNullException(nameof(layout));

    public PeekTiming Timing { get; } = timing ?? PeekTiming.Default;

    // Where and since when the pointer has rested on a handle; no rest in progress when _restSide is null.
    private ZoneSide? _restSide;
    private LogicalPoint _restAnchor;
    private double _restSince;

    // When the pointer left the area being peeked: the peeked rect or its handle.
    private double? _leftAt;

    // The pointer is over the peeked rect.
    private bool _pointerInPeek;

    // Buttons were down, and whether the press began inside the peek. A press inside the rect is a
    // gesture and must not collapse it.
    private bool _held;
    private bool _heldFromPeek;

    // A dialog or menu belonging to this zone is open. Stored rather than queried: the presenter
    // sets it and the engine never reaches into a window.
    private ZoneSide? _focusSide;

    /// <summary>
    /// The soonest the presenter should tick this at, or null when nothing is pending. A platform's
    /// frame clock is not the engine's clock, so the presenter asks rather than guessing.
    /// </summary>
    public double? NextDeadline
    {
        get
        {
            double? rest = _restSide is null ? null : _restSince + Timing.RestSeconds;
            // A leave deadline counts only while something is peeked.
            double? leave = _leftAt is { } left && _layout.PeekedSide is not null ? left + Timing.LeaveSeconds : null;
            return rest is { } r && leave is { } l ? System.Math.Min(r, l) : rest ?? leave;
        }
    }

    public void PointerMoved(LogicalPoint at, bool buttonsHeld, double now)
    {
        var geometry = _layout.Geometry;

        // The peeked rect is what decides, not the handle under it: a peeked pane takes the
        // pointer, and the handle beneath must not re-aim the peek at another zone.
        var inPeek = _layout.PeekedSide is { } peeked
            && (geometry.Zones.TryGetValue(peeked, out var rect) && rect.Contains(at)
                || geometry.Handles.TryGetValue(peeked, out var handle) && handle.Contains(at));

        if (buttonsHeld && !_held)
        {
            // Either flag counts, so a press that arrives with the same move that entered the rect
            // is still inside.
            _heldFromPeek = _pointerInPeek || inPeek; // pressed inside: a drag in progress, keep it
        }
        _held = buttonsHeld;

        // While buttons are down, the inside flag stays as it was at the press. Dragging out of
        // the rect does not start the leave grace, and a press begun outside never counts as
        // inside.
        _pointerInPeek = buttonsHeld ? _heldFromPeek : inPeek;

        var hovered = inPeek ? null : HandleAt(geometry, at);

        // No button down over a handle is what turns a rest into a peek.
        if (buttonsHeld || hovered is null)
        {
            _restSide = null;
        }
        else if (_restSide != hovered || Distance(at, _restAnchor) > Timing.RestSlack)
        {
            _restSide = hovered;
            _restAnchor = at;
            _restSince = now;
        }

        Settle(now);
    }

    /// <summary>
    /// The pointer left the window. Unless a press that began inside the peek is still held, the
    /// pointer no longer counts as inside and nothing is assumed held.
    /// </summary>
    public void PointerLeft(double now)
    {
        _restSide = null;

        // A drag that began inside the peek and is still held keeps the peek open while the
        // pointer is outside the window.
        if (!_held || !_heldFromPeek)
        {
            _pointerInPeek = false;
            _held = false;
        }

        Settle(now);
    }

    /// <summary>
    /// Which zone a dialog or menu belongs to, or null when none is open. Only the peeked zone makes
    /// the peek hold: a dialog over the pane above must not keep a peek elsewhere pinned open.
    /// </summary>
    public void FocusChanged(ZoneSide? side, double now)
    {
        _focusSide = side;

        // A focused zone peeks at once, with no rest needed. A zone already peeked keeps its
        // current pointer state.
        if (side is { } s && _layout.PeekedSide != s && _layout.Peek(s))
        {
            // The focused zone peeks now: it holds for the focus, not for the pointer.
            _pointerInPeek = false;
            _leftAt = null;
        }

        Settle(now);
    }

    /// <summary>Advance the clock. Completes a rest into a peek, and a leave into a collapse.</summary>
    public void Tick(double now)
    {
        // Tolerance lets a tick scheduled at exactly NextDeadline fire even if summing the times
        // rounds the deadline a hair past now.
        if (_restSide is { } rested && now >= _restSince + Timing.RestSeconds - Tolerance)
        {
            _restSide = null;

            // Peek may refuse; then nothing peeks and the pointer state is left alone.
            if (_layout.Peek(rested))
            {
                _pointerInPeek = true;
                _leftAt = null;
            }
        }

        if (_leftAt is { } left && _layout.PeekedSide is { } peeked && now >= left + Timing.LeaveSeconds - Tolerance)
        {
            _leftAt = null;
            _layout.EndPeek();
        }

        Settle(now);
    }

    // A peek everything lets go of starts its grace now; the pointer present or a dialog open
    // for it cancels that grace.
    private void Settle(double now)
    {
        var letGo = _layout.PeekedSide is null || _pointerInPeek || _focusSide == _layout.PeekedSide;

        // Keeping an existing _leftAt means repeated calls do not push the collapse back; the
        // grace runs from the first moment nothing holds the peek.
        _leftAt = letGo ? null : _leftAt ?? now;
    }

    private static ZoneSide? HandleAt(LayoutGeometry geometry, LogicalPoint at)
    {
        foreach (var (side, rect) in geometry.Handles)
        {
            if (rect.Contains(at))
            {
                return side;
            }
        }
        return null;
    }

    private static double Distance(LogicalPoint a, LogicalPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }
}
