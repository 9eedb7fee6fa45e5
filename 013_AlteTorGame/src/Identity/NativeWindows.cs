using Godot;

namespace AlteTor.Game.Identity;

/// <summary>
/// The program's own windows, seen from the operating system: whether a dialog has a taskbar button, and
/// what keeps it in front of the main window.
/// </summary>
public static class NativeWindows
{
    /// <summary>
    /// Gives the window a taskbar button on Windows. Ignored elsewhere, and for a window without a native handle.
    /// </summary>
    public static void ShowInTaskbar(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (OperatingSystem.IsWindows())
        {
            nint handle = Handle(window);
            // A window without a native handle is skipped silently.
            if (handle != 0)
            {
                WindowsShell.ShowInTaskbar(handle);
            }
        }
    }

    /// <summary>
    /// Keeps the window above <paramref name="main"/>, or releases it: on Windows by making
    /// <paramref name="main"/> its owner, elsewhere through Godot's transient flag. Ignored on the headless
    /// display, where nothing is stacked.
    /// </summary>
    public static void KeepInFront(Window window, Window main, bool keepInFront)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(main);

        if (DisplayServer.GetName() == "headless")
        {
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the transient flag alone keeps the window stacked, and clearing it
            // releases it.
            window.Transient = keepInFront;
            return;
        }

        nint handle = Handle(window);
        if (handle != 0)
        {
            // Owner 0 releases the window. A main without a native handle also passes 0, the same
            // as releasing.
            WindowsShell.SetOwner(handle, keepInFront ? Handle(main) : 0);
        }
    }

    /// <summary>
    /// Reads back what <see cref="ShowInTaskbar"/> and <see cref="KeepInFront"/> set: whether the window has a
    /// taskbar button, and whether its owner is <paramref name="main"/>. <see langword="null"/> off Windows and
    /// on the headless display.
    /// </summary>
    public static (bool TaskbarButton, bool OwnerIsMain)? Read(Window window, Window main)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(main);

        if (!OperatingSystem.IsWindows() || DisplayServer.GetName() == "headless")
        {
            return null;
        }

        nint handle = Handle(window);
        var (taskbarButton, ownerHandle) = WindowsShell.ReadTaskbar(handle);
        // A zero owner never counts, so a main without a handle is not reported as the owner of an
        // unowned window.
        return (taskbarButton, ownerHandle != 0 && ownerHandle == Handle(main));
    }

    static nint Handle(Window window) =>
        (nint)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle, window.GetWindowId());
}
