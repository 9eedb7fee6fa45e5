namespace AlteTor.App.Kit;

/// <summary>
/// Which target's tooltip (if any) is showing, timed the way Windows does it: a first tooltip waits the hover delay, and once
/// one has gone away the tooltips that follow it in quick succession appear at once, so a row of checkboxes reads as one
/// tooltip spell rather than a delay before each.
/// </summary>
public sealed class TooltipTiming(TimeProvider time)
{
    /// <summary>How long the pointer rests before the tooltip appears.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

    /// <summary>How long a tooltip that has gone away keeps the next ones appearing at once, counted from the last
    /// tooltip's disappearance.</summary>
    public static readonly TimeSpan Warm = TimeSpan.FromMilliseconds(300);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private object? _target;
    private DateTimeOffset _since;
    /// <summary>
    /// MinValue keeps the very first tooltip waiting the full delay.
    /// </summary>
    private DateTimeOffset _lastShown = DateTimeOffset.MinValue;

    // A click ends the hover: the tooltip that was showing goes away and none appears again on the same target; moving to
    // another target is what arms a tooltip again.
    private bool _pressed;

    /// <summary>The target whose tooltip should be showing now, null while none should.</summary>
    public object? Shown { get; private set; }

    /// <summary>Called on every hover sample; a new target restarts the countdown (showing at once within the warm-up left
    /// by the tooltip that went away), the same one keeps it, and none clears the tooltip.</summary>
    public void Hover(object? target)
    {
        var now = _time.GetUtcNow();
        if (target != _target)
        {
            // Only leaving a showing tooltip starts the warm window. A tooltip hidden by a click
            // sets nothing here.
            if (Shown is not null)
            {
                _lastShown = now;
            }
            _target = target;
            _since = now;
            _pressed = false;
            Shown = null;
            // If a tooltip went away at 0 ms, a new target at 250 ms shows at once, while one at
            // 350 ms waits the delay.
            if (target is not null && now - _lastShown <= Warm)
            {
                Shown = target;
            }
        }
        else if (target is not null && !_pressed && Shown is null && now - _since >= Delay)
        {
            Shown = target;
        }
    }

    /// <summary>A click ends the hover until the pointer moves on to another target, and hides what's showing.</summary>
    public void Pressed()
    {
        _pressed = true;
        Shown = null;
    }
}
