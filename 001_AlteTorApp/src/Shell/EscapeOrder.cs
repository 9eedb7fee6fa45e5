/*
 * Picks the one action an Escape press should take from a snapshot of shell state. It checks
 * conditions in a fixed priority order and returns the first that applies.
 */
namespace AlteTor.App.Shell;

public readonly record struct EscapeState(
    bool Dragging = false,
    bool PanelTakesEscape = false,
    bool Maximized = false,
    bool OverStage = false,
    bool StageFocused = false,
    bool PhotoMode = false,
    bool Following = false,
    bool StageSelection = false);

public static class EscapeOrder
{
    public static EscapeStep Next(EscapeState state)
    {
        if (state.Dragging)
        {
            return EscapeStep.CancelDrag;
        }

        if (state.PanelTakesEscape)
        {
            return EscapeStep.Panel;
        }

        if (state.Maximized)
        {
            return EscapeStep.RestoreMaximized;
        }

        if (state.OverStage)
        {
            return EscapeStep.HideOverStage;
        }

        // Photo mode, following and selection count only when the stage has focus. For example,
        // Following set with StageFocused false yields Nothing.
        if (!state.StageFocused)
        {
            return EscapeStep.Nothing;
        }

        if (state.PhotoMode)
        {
            return EscapeStep.LeavePhotoMode;
        }

        if (state.Following)
        {
            return EscapeStep.StopFollowing;
        }

        return state.StageSelection ? EscapeStep.ClearSelection : EscapeStep.Nothing;
    }
}
