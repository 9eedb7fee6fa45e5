using System;
using System.Collections.Generic;
using Godot;
using AlteTor.App;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell;

/// <summary>What a window needs before its first frame — and what a launch option changes.</summary>
public static class WindowSetup
{
    /// <summary>How often a window checks whether its screen is still there, in seconds.</summary>
    public const double ScreenCheckSeconds = 0.25;

    /// <summary>The smallest a window may be, in logical points.</summary>
    public static readonly Vector2I MinimumLogicalSize = new(1024, 640);

    /// <summary>The size a window takes the first time the application starts, in logical points.
    /// Later starts take the size the launch options and the recorded place say; a first start that
    /// has neither takes this, or is maximized when the screen is smaller.</summary>
    public static readonly Vector2I FirstRunLogicalSize = new(1440, 900);

    /// <summary>
    /// Sizes <paramref name="window"/> to the scale the screen and the preference want, and places it
    /// where the launch option says. In that order: the size is what the centre is worked out from.
    /// </summary>
    /// <remarks>
    /// A screenshot run leaves the screen's own scale out. Headless is scaled but not sized or placed.
    /// </remarks>
    public static float Apply(Window window, LaunchOptions options, double userScale, SavedWindow? saved = null)
    {
        window.Title = AppIdentity.WindowTitle(BuildChannel.Production);

        // With an OS scale of 1.0, a screenshot's size depends only on the user's scale.
        double osScale = options.ScreenshotFolder is null ? OsScale(window) : 1.0;
        float scale = (float)UiScale.ContentScale(osScale, userScale);
        window.ContentScaleFactor = scale;
        // For example, a scale of 1.5 gives a minimum of 1536 by 960.
        window.MinSize = Scaled(MinimumLogicalSize, scale);
        // Headless still returns the scale it worked out, with no size or position applied.
        if (DisplayServer.GetName() == "headless") return scale;

        // A launch size overrides the saved state and always gives a normal window.
        if (options.Size is { } size)
        {
            window.Mode = Window.ModeEnum.Windowed;
            window.Size = Scaled(new Vector2I(size.Width, size.Height), scale);
        }
        else if (saved is not null && saved.Mode != WindowMode.Normal
                 || saved is not null && !saved.Bounds.IsEmpty)
        {
            // Saved bounds are pixels as PlaceOf read them, so unlike a launch size they are not
            // scaled.
            if (!saved.Bounds.IsEmpty)
            {
                // The window is made windowed before the bounds land, and the recorded mode is
                // applied last.
                window.Mode = Window.ModeEnum.Windowed;
                window.Position = new Vector2I(saved.Bounds.X, saved.Bounds.Y);
                window.Size = new Vector2I(saved.Bounds.Width, saved.Bounds.Height);
            }
            window.Mode = ModeOf(saved.Mode);
        }
        else
        {
            Vector2I first = Scaled(FirstRunLogicalSize, scale);
            Vector2I usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen).Size;
            // At scale 1.5 the first size is 2160 by 1350, so a usable area of 1920 by 1040
            // maximizes the window.
            if (first.X > usable.X || first.Y > usable.Y)
            {
                window.Mode = Window.ModeEnum.Maximized;
            }
            else
            {
                window.Size = first;
                // Centring must come after sizing, because the centre is worked out from the size.
                window.MoveToCenter();
            }
        }

        // A launch position is applied last, over a saved or centred one, whatever the mode.
        if (options.WindowPosition is { } position)
        {
            window.Position = new Vector2I(position.X, position.Y);
        }
        return scale;
    }

    /// <summary>
    /// Sets the window's content scale to <paramref name="contentScale"/> and moves its minimum size with it.
    /// </summary>
    public static void Rescale(Window window, float contentScale)
    {
        // Only the scale and the minimum size change; the current size is left alone.
        window.ContentScaleFactor = contentScale;
        window.MinSize = Scaled(MinimumLogicalSize, contentScale);
    }

    /// <summary>
    /// The screen's own scale, from the window's current screen, as UiScale.OsScale works it out
    /// from the display server, the screen's scale and its pixel density.
    /// </summary>
    public static double OsScale(Window window)
    {
        int screen = window.CurrentScreen;
        return UiScale.OsScale(
            DisplayServer.GetName(),
            DisplayServer.ScreenGetScale(screen),
            DisplayServer.ScreenGetDpi(screen));
    }

    /// <summary>
    /// The window's own geometry and mode, as a workspace window records them. A minimized window
    /// reports nothing; a maximized or full-screen one reports only its mode.
    /// </summary>
    public static (ScreenRect? Bounds, WindowMode Mode)? PlaceOf(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        switch (window.Mode)
        {
            case Window.ModeEnum.Minimized:
                // WindowMode has no minimized state to record.
                return null;
            case Window.ModeEnum.Maximized:
                return (null, WindowMode.Maximized);
            case Window.ModeEnum.Windowed:
                Vector2I at = window.Position;
                Vector2I size = window.Size;
                return (new ScreenRect(at.X, at.Y, size.X, size.Y), WindowMode.Normal);
            default:
                // This covers both full-screen modes; ModeOf restores them as plain Fullscreen.
                return (null, WindowMode.Fullscreen);
        }
    }

    /// <summary>Godot's name for a recorded display state.</summary>
    public static Window.ModeEnum ModeOf(WindowMode mode)
    {
        switch (mode)
        {
            case WindowMode.Maximized:
                return Window.ModeEnum.Maximized;
            case WindowMode.Fullscreen:
                return Window.ModeEnum.Fullscreen;
            // Normal, and any other value, gives a windowed window.
            default:
                return Window.ModeEnum.Windowed;
        }
    }

    /// <summary>
    /// Every screen with its full and usable rectangles, primary first.
    /// </summary>
    public static AlteTor.Workspace.Monitor[] Monitors()
    {
        int count = DisplayServer.GetScreenCount();
        int primary = DisplayServer.GetPrimaryScreen();
        var all = new List<AlteTor.Workspace.Monitor>(count);
        for (int screen = 0; screen < count; screen++)
        {
            Vector2I position = DisplayServer.ScreenGetPosition(screen);
            Vector2I size = DisplayServer.ScreenGetSize(screen);
            Rect2I usable = DisplayServer.ScreenGetUsableRect(screen);
            var monitor = new AlteTor.Workspace.Monitor(
                new ScreenRect(position.X, position.Y, size.X, size.Y),
                new ScreenRect(usable.Position.X, usable.Position.Y, usable.Size.X, usable.Size.Y));
            // The primary screen goes first; the others keep their screen-index order.
            if (screen == primary) all.Insert(0, monitor);
            else all.Add(monitor);
        }
        return all.ToArray();
    }

    /// <summary>
    /// Rounds to the nearest pixel, so 1024 at scale 1.1 gives 1126.
    /// </summary>
    private static Vector2I Scaled(Vector2I logical, float scale) =>
        new(Mathf.RoundToInt(logical.X * scale), Mathf.RoundToInt(logical.Y * scale));
}
