using System;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// Help and validation pointed at a control (rule 3S.37): a node read with the control (<see cref="TooltipSource"/>), so it
/// waits in detached composition and refreshes with the language like its siblings (rule 3S.14).
/// </summary>
public static class KitTooltip
{
    /// <summary>The widest a tooltip grows before its text wraps onto more lines.</summary>
    public const float MaxWidth = 360f;

    /// <summary>
    /// Points <paramref name="text"/> at <paramref name="control"/>, <c>null</c> pulls the tip back off. Text by name,
    /// nothing keyed to a control is positional (rule 3S.37).
    /// </summary>
    public static void Set(Control control, Func<UiText>? text)
    {
        ArgumentNullException.ThrowIfNull(control);
        // There is at most one source per control, found by its fixed path.
        var source = control.GetNodeOrNull<TooltipSource>(TooltipSource.PathFromControl);
        if (source is null)
        {
            // Clearing a tip that was never set creates no node.
            if (text is null)
            {
                return;
            }
            source = new TooltipSource();
            // Back-internal, so the source stays out of the control's ordinary child list.
            control.AddChild(source, false, Node.InternalMode.Back);
        }
        // Setting null on an existing source keeps the node and only drops its text.
        source.Text = text;
        source.Refresh();
    }

    /// <summary>
    /// A parked box names why it waits (rule 3S.30): text while <paramref name="off"/> holds, nothing otherwise, and the
    /// method to point at a parked box from a kit form. <c>null</c> removes it.
    /// </summary>
    public static void SetDisabledReason(Control control, Func<bool> off, Func<UiText>? reason)
    {
        ArgumentNullException.ThrowIfNull(off);
        // off() is asked each time the tip is read, so the reason appears and goes with the
        // control's state.
        Set(control, reason is null ? null : () => off() ? reason() : default);
    }

    /// <summary>
    /// The tip the control points at <b>right now</b>, resolved, <c>null</c> when there is none: what a field's row
    /// names a not-yet-live setting in (rule 3S.37), the named case of there being no node to read.
    /// </summary>
    public static string? TextOf(Control control, Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(localizer);
        // No node, no text, a null tip and an empty tip all give null.
        if (control.GetNodeOrNull<TooltipSource>(TooltipSource.PathFromControl)?.Text is not { } text || text() is not { IsEmpty: false } shown)
        {
            return null;
        }
        return shown.Resolve(localizer);
    }
}
