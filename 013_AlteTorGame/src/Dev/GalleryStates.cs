using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>Freezes a kit control in one widget state for the Gallery. Hover and
/// pressed lift the state's own box and glyph ink into the control's normal slots,
/// and focus draws the keyboard ring over the control.</summary>
public static class GalleryStates
{
    /// <summary>Routes the state onto the control once it is ready; the Normal
    /// state leaves the control untouched.</summary>
    public static T Show<T>(T control, GalleryState state) where T : Control
    {
        ArgumentNullException.ThrowIfNull(control);
        if (state == GalleryState.Normal) return control;
        // Applied on Ready, once the control is in the tree, so the theme lookups below see its
        // inherited theme. Each call adds one more handler.
        control.Ready += () => Apply(control, state);
        return control;
    }

    /// <summary>Draws the visible keyboard ring as an overlay rather than a
    /// stylebox, so the focused control keeps its own box and its own glyph ink.
    /// The ring is an internal child at the back of the control's children.</summary>
    public static void Focus(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        var ring = new Panel
        {
            Name = "FocusRing",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The ring borrows the control's own focus box, read at this moment, so the control must
        // already resolve its theme.
        ring.AddThemeStyleboxOverride(ThemeItems.Panel, control.GetThemeStylebox(ThemeItems.Focus));
        ring.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // An internal child at the back draws after every ordinary child, so the ring sits on top,
        // and GetChildren leaves it out by default. Ignoring the mouse keeps it from taking the
        // control's input.
        control.AddChild(ring, false, Node.InternalMode.Back);
    }

    private static void Apply(Control control, GalleryState state)
    {
        // A kit field's own box and ink are stand-ins, so the state goes onto
        // the control that actually paints it.
        var subject = control is IKitField field ? field.FocusTarget
            : control is KitLink link ? link.Button
            : control;

        switch (state)
        {
            case GalleryState.Hover:
                if (subject is LineEdit)
                {
                    // A LineEdit shows its hover through the mouse-entered signal.
                    subject.EmitSignal(Control.SignalName.MouseEntered);
                    return;
                }
                Take(subject, ThemeItems.Hover, ThemeItems.FontHoverColor, ThemeItems.IconHoverColor);
                return;
            case GalleryState.Pressed:
                Take(subject, ThemeItems.Pressed, ThemeItems.FontPressedColor, ThemeItems.IconPressedColor);
                return;
            case GalleryState.Focus:
                Focus(subject);
                return;
            default:
                return;
        }
    }

    /// <summary>Lifts the state's box into the normal slot, and the state's font
    /// and icon colours into the normal ink only where the control themes them.</summary>
    private static void Take(Control control, StringName box, StringName font, StringName icon)
    {
        // Only the normal slot is overridden, so the lifted box shows while the control stays in
        // its normal state.
        control.AddThemeStyleboxOverride(ThemeItems.Normal, control.GetThemeStylebox(box));
        // A control whose theme has no such colour keeps its own ink rather than taking a default.
        if (control.HasThemeColor(font))
        {
            control.AddThemeColorOverride(ThemeItems.FontColor, control.GetThemeColor(font));
        }
        if (control.HasThemeColor(icon))
        {
            control.AddThemeColorOverride(ThemeItems.IconNormalColor, control.GetThemeColor(icon));
        }
    }
}
