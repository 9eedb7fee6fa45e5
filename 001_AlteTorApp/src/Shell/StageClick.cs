namespace AlteTor.App.Shell;

/// <summary>What a click does on the desktop stage — a pure decision, kept out of the native pointer handling.</summary>
public static class StageClick
{
    /// <summary>A left click: with ctrl it toggles the object and does nothing over the background; plain, it inspects the object, else clears the selection. A drag ends without an intent.</summary>
    public static StageClickIntent Left(bool onObject, bool ctrl, bool shift = false, bool dragged = false)
    {
        // Checked first, so a drag yields nothing whatever the modifiers or target.
        if (dragged)
        {
            return StageClickIntent.None;
        }
        if (ctrl)
        {
            // Ctrl over the background does nothing instead of clearing.
            return onObject ? StageClickIntent.Toggle : StageClickIntent.None;
        }
        return onObject ? StageClickIntent.Inspect : StageClickIntent.Clear;
    }

    /// <summary>A right click: over an object it opens the object's menu, else the stage's menu. A drag ends without an intent.</summary>
    public static StageClickIntent Right(bool onObject, bool dragged = false)
    {
        if (dragged)
        {
            return StageClickIntent.None;
        }
        return onObject ? StageClickIntent.ObjectMenu : StageClickIntent.StageMenu;
    }
}
