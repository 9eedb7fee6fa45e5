/*
 * Produces space-separated stage-scope shortcut labels for the orbit and pan camera actions,
 * leaving out any action whose label is empty.
 */
namespace AlteTor.App.Shell;

public static class CameraKeys
{
    private static readonly ShellAction[] Turns =
        [ShellAction.OrbitLeft, ShellAction.OrbitRight, ShellAction.OrbitUp, ShellAction.OrbitDown];

    private static readonly ShellAction[] Moves =
        [ShellAction.PanForward, ShellAction.PanLeft, ShellAction.PanBack, ShellAction.PanRight];

    public static string? Turn(ShortcutRegistry shortcuts)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        // Null when all four orbit actions still have default stage bindings, so a string comes
        // back only once any of them differs. Move makes no such check.
        return Turns.All(action => shortcuts.IsDefault(action, ShortcutScope.Stage))
            ? null
            : Join(shortcuts, Turns);
    }

    public static string Move(ShortcutRegistry shortcuts)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        return Join(shortcuts, Moves);
    }

    private static string Join(ShortcutRegistry shortcuts, ShellAction[] actions) =>
        string.Join(" ", actions.Select(action => shortcuts.Label(action, ShortcutScope.Stage)).Where(label => label.Length > 0));
}
