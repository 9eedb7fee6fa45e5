using Godot;

using AlteTor.Game.Input;

namespace AlteTor.Game.Shell;

/// <summary>
/// The press-and-release activation, one decision for every branch that owns
/// its own button: tabs, the top bar's menu buttons, the clock's tiles
/// and any other surface finishing in <see cref="AlteTor.Game.Kit.KitOverlay"/>.
/// A left click fires once released inside the control's bounds, and the accept action
/// fires it from the keyboard.
/// </summary>
public sealed class ReleaseClick
{
    private bool _pressed;

    /// <summary>
    /// Reads one event for <paramref name="control"/> and fires <paramref name="act"/>
    /// on a left release inside its bounds after a press, and once per keyboard
    /// activation. Every left button event and every press of another button is
    /// reported handled; all else is reported not handled, untouched.
    /// </summary>
    public bool Handle(Control control, InputEvent @event, System.Action act)
    {
        System.ArgumentNullException.ThrowIfNull(control);
        System.ArgumentNullException.ThrowIfNull(act);

        if (@event is InputEventMouseButton button)
        {
            // Releases of other buttons fall through and are reported not handled.
            if (button.ButtonIndex != MouseButton.Left)
            {
                // A press of any other button is consumed without activating.
                if (button.Pressed)
                    return true;
            }
            else
            {
                // A press only arms the click. A release outside the bounds disarms it without
                // firing, but is still handled.
                if (button.Pressed)
                    _pressed = true;
                else if (_pressed)
                {
                    _pressed = false;
                    // The bounds run from the origin to Size, in the control's local coordinates.
                    if (new Rect2(Vector2.Zero, control.Size).HasPoint(button.Position))
                        act();
                }

                return true;
            }
        }
        else if (@event is InputEventKey && @event.IsActionPressed(UiActions.Accept))
        {
            act();
            return true;
        }

        return false;
    }
}
