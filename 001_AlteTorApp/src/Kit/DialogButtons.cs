using System;
using System.Collections.Generic;
using System.Linq;

namespace AlteTor.App.Kit;

// The decision-affecting rules of the button row that KitDialog
// cannot prove by drawing. Kept separate so the MAUI level stays
// dependency-free (ADR-044) and the rules run on the gate.
public static class DialogButtons
{
    // The display order of a dialog's buttons.
    public static IReadOnlyList<T> Order<T>(IEnumerable<(T Button, DialogRole Role)> buttons)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        var list = buttons.ToList();
        // Primary, Costly and Danger all count as main, so any two of them together throw.
        if (list.Count(b => IsMain(b.Role)) > 1)
        {
            throw new ArgumentException(
                "A dialog has at most one main action (VIS-03).", nameof(buttons));
        }
        // OrderBy is stable, so buttons of equal rank keep their given order. Every role other
        // than Cancel and Secondary ranks last.
        return [.. list.OrderBy(b => Rank(b.Role)).Select(b => b.Button)];
    }

    // When the row holds one of these main actions, focus starts
    // on Cancel rather than on the action.
    public static bool FocusStartsOnCancel(IEnumerable<DialogRole> roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        // Primary is a main action but is not in this set, so a Primary row returns false.
        return roles.Any(role => role is DialogRole.Costly or DialogRole.Danger);
    }

    static bool IsMain(DialogRole role) =>
        role is DialogRole.Primary or DialogRole.Costly or DialogRole.Danger;

    // Cancel first, then the non-main actions, the main action last.
    static int Rank(DialogRole role) => role switch
    {
        DialogRole.Cancel => 0,
        DialogRole.Secondary => 1,
        _ => 2,
    };
}
