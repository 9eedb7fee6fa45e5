/*
 * Builds a centred vertical stack for a panel with nothing to show: an icon tile, a heading, a
 * dimmer body line and, optionally, an action button. Nothing appears until Build runs, which adds
 * the children in that order. Each label's text comes from a message delegate bound through the
 * shell's localizer.
 */
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Panels;

// The hollow state a panel shows while it has nothing to show: a tile, a
// heading and a line of body copy, with an optional action.
public partial class EmptyState : VBoxContainer
{
    /// <summary>
    /// Stays null unless Build was given both the action text and its handler.
    /// </summary>
    public Button? ActionButton { get; private set; }

    public void Build(ShellContext shell, Icon icon, Func<Msg> title, Func<Msg> body,
                      Func<Msg>? action = null, Action? onAction = null)
    {
        // Checked before any property is set, since spacing, the tile, the localizer and the
        // control height all read from the shell.
        ArgumentNullException.ThrowIfNull(shell);
        Name = nameof(EmptyState);
        // Pass lets mouse events that reach this container also continue to its parent.
        MouseFilter = MouseFilterEnum.Pass;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Alignment = AlignmentMode.Center;
        // Gap between the stacked children, taken from the shell's spacing scale rather than a
        // fixed pixel count.
        AddThemeConstantOverride("separation", shell.Spec.Space(12));

        var tile = new IconTile();
        tile.Build(shell, icon);
        tile.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        AddChild(tile);

        var heading = new Label
        {
            ThemeTypeVariation = Variations.TextHeading,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            // An empty state reads best held to a comfortable measure.
            CustomMinimumSize = new Vector2(220f, 0f),
        };
        NodeBindings.BindText(heading, shell.Localizer, title);
        AddChild(heading);

        var bodyLabel = new Label
        {
            ThemeTypeVariation = Variations.TextBody,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(220f, 0f),
        };
        // Secondary colour keeps the body copy visually below the heading.
        bodyLabel.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        NodeBindings.BindText(bodyLabel, shell.Localizer, body);
        AddChild(bodyLabel);

        // Both are required; with only one of them the state stays text-only and ActionButton
        // remains null.
        if (action is null || onAction is null) return;
        ActionButton = new Button
        {
            CustomMinimumSize = new Vector2(0f, shell.Spec.ControlHeight),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(ActionButton, shell.Localizer, action);
        ActionButton.Pressed += onAction;
        AddChild(ActionButton);
    }
}
