using AlteTor.App.Shell;
using Godot;

namespace AlteTor.Game.Input;

/// <summary>
/// The host's half of <see cref="AlteTor.App.Shell.KeyChord"/>: reads a Godot keyboard event into a chord,
/// with the command modifier being Ctrl on Windows and Linux and ⌘ on macOS. Keys the shortcut grammar names itself
/// get its own words; every other key is named by Godot.
/// </summary>
public static class ShellInput
{
    /// <summary>Whether the host runs on macOS, where the command modifier is the command key.</summary>
    public static bool IsMac => OS.GetName() == "macOS";

    /// <summary>The chord of a key press, with the command modifier resolved for the host this runs on.</summary>
    public static KeyChord ChordOf(InputEventKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The chord carries the logical command modifier for this host, not whether Ctrl or Meta
        // was physically pressed.
        return new KeyChord(ShortcutKey(key), Command(key), key.ShiftPressed, key.AltPressed);
    }

    /// <summary>Whether the key is a modifier on its own: Shift, Ctrl, Alt or Meta.</summary>
    public static bool IsModifier(InputEventKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Only the keycode is checked, so Meta (⌘ on macOS) counts here too.
        return key.Keycode is Key.Shift or Key.Ctrl or Key.Alt or Key.Meta;
    }

    /// <summary>Whether a command-key combination is down: Ctrl off Apple platforms, ⌘ on them.</summary>
    public static bool Command(InputEventWithModifiers input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // On macOS a Ctrl press leaves this false, and off macOS so does Meta. A chord therefore
        // never mixes the two.
        return IsMac ? input.MetaPressed : input.CtrlPressed;
    }

    static string ShortcutKey(InputEventKey key)
    {
        // Keys the shortcut grammar names get its exact words here, so a chord does not depend on
        // how Godot spells them.
        if (key.Keycode is Key.Escape)
        {
            return "Escape";
        }
        if (key.Keycode is Key.Tab)
        {
            return "Tab";
        }
        if (key.Keycode is Key.Backspace)
        {
            return "Backspace";
        }
        if (key.Keycode is Key.Enter)
        {
            return "Enter";
        }
        if (key.Keycode is Key.Left)
        {
            return "Left";
        }
        if (key.Keycode is Key.Right)
        {
            return "Right";
        }
        if (key.Keycode is Key.Up)
        {
            return "Up";
        }
        if (key.Keycode is Key.Down)
        {
            return "Down";
        }
        if (key.Keycode is Key.Home)
        {
            return "Home";
        }
        if (key.Keycode is Key.Pageup)
        {
            return "PageUp";
        }
        if (key.Keycode is Key.Pagedown)
        {
            return "PageDown";
        }
        if (key.Keycode is Key.Equal)
        {
            return "Equal";
        }
        if (key.Keycode is Key.Minus)
        {
            return "Minus";
        }
        // Keypad keys get names distinct from Equal, Minus and Enter, so the keypad and the main
        // keys form different chords.
        if (key.Keycode is Key.KpAdd)
        {
            return "KpAdd";
        }
        if (key.Keycode is Key.KpSubtract)
        {
            return "KpSubtract";
        }
        if (key.Keycode is Key.KpEnter)
        {
            return "KpEnter";
        }

        // Every other key takes Godot's name. A key the grammar should name itself needs its own
        // branch above.
        return OS.GetKeycodeString(key.Keycode);
    }
}

/// <summary>
/// The names of Godot's built-in UI actions — "ui_home", "ui_text_caret_line_end", "ui_up" and the rest — that the
/// interface navigates and edits text with.
/// </summary>
public static class UiActions
{
    /// <summary>
    /// Each name is built once here rather than converted from a string at every action lookup.
    /// </summary>
    public static readonly StringName Up = "ui_up";
    public static readonly StringName Down = "ui_down";
    public static readonly StringName Left = "ui_left";
    public static readonly StringName Right = "ui_right";
    public static readonly StringName Accept = "ui_accept";
    public static readonly StringName Cancel = "ui_cancel";
    public static readonly StringName FocusNext = "ui_focus_next";
    public static readonly StringName FocusPrevious = "ui_focus_prev";
    public static readonly StringName Menu = "ui_menu";
    public static readonly StringName Paste = "ui_paste";
    public static readonly StringName TextSubmit = "ui_text_submit";
    public static readonly StringName TextBackspace = "ui_text_backspace";
    public static readonly StringName TextDelete = "ui_text_delete";
    public static readonly StringName CaretLeft = "ui_text_caret_left";
    public static readonly StringName CaretRight = "ui_text_caret_right";
    public static readonly StringName LineStart = "ui_text_caret_line_start";
    public static readonly StringName LineEnd = "ui_text_caret_line_end";
}
