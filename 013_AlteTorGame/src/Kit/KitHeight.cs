using Godot;
using AlteTor.Game.Theme;

namespace AlteTor.Game.Kit;

/// <summary>
/// Pins a control's minimum height to the kit's control height once the
/// control is in the tree, keeping its minimum width.
/// </summary>
internal static class KitHeight
{
    public static void Hold(Control control)
    {
        // Theme constants resolve only inside the tree; before that nothing is changed, so a
        // caller must call again once the control has entered.
        if (!control.IsInsideTree())
        {
            return;
        }
        control.CustomMinimumSize = new Vector2(
            control.CustomMinimumSize.X,
            control.GetThemeConstant(ThemeKeys.ControlHeight, ThemeKeys.Kit));
    }
}
