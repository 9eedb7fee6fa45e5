using System.IO;
using AlteTor.App;
using AlteTor.UpdateKit;
using Godot;

namespace AlteTor.Game.Identity;

/// <summary>
/// The icon, title bar and taskbar identity of the application's windows.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// Sets the window's icon. On Windows it also gives the window its AppUserModelID, relaunch command and
    /// title for the channel, the icons from the .ico, and a dark title bar; elsewhere the icon is set with
    /// SetIcon.
    /// </summary>
    /// <returns>The message to print on stderr, or <see langword="null"/> when everything took.</returns>
    public static string? Apply(Window window, BuildChannel channel, GameArguments launch)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The headless display has no window, so there is no icon to set.
        if (DisplayServer.GetName() == "headless")
        {
            return null;
        }

        // Off Windows only the 256-pixel raster is set. No identity, owner icon or title bar work
        // happens there.
        if (!OperatingSystem.IsWindows())
        {
            using var icon = Brand.Raster(Brand.IconSvg, 256);
            DisplayServer.SetIcon(icon);
            return null;
        }

        nint handle = WindowHandle(window);
        // Every shell call below needs a native window, so nothing is attempted without one.
        if (handle == 0)
        {
            return "no native window handle";
        }

        // ico stays null when the exported .ico is not on disk. The relaunch icon fallback and the
        // window icons from the .ico are then both skipped.
        string ico = File.Exists(ProjectSettings.GlobalizePath(Brand.Ico)) ? ProjectSettings.GlobalizePath(Brand.Ico) : null!;
        (string command, string iconResource) = Relaunch(ico, launch);

        // refusal is null when Windows accepted the identity.
        string refusal = WindowsShell.SetWindowIdentity(
            handle,
            AppIdentity.AppUserModelId(channel),
            command,
            iconResource,
            AppIdentity.WindowTitle(channel));
        if (ico != null)
        {
            WindowsShell.SetIconsFromIco(handle, ico);
        }

        // A refused dark title bar is reported, unless an earlier refusal already is.
        if (!WindowsShell.UseDarkTitleBar(handle) && refusal == null)
        {
            refusal = "the system refused a dark title bar";
        }
        // The first refusal wins, so the caller gets at most one message. The dark title bar is
        // still attempted after an identity refusal.
        return refusal;
    }

    /// <summary>
    /// The window's AppUserModelID, which is what Windows groups it under and names it by.
    /// <see langword="null"/> off Windows and on the headless display.
    /// </summary>
    public static string? ReadAppUserModelId(Window window)
    {
        if (!OperatingSystem.IsWindows() || DisplayServer.GetName() == "headless")
        {
            return null;
        }
        return WindowsShell.GetWindowAppUserModelId(WindowHandle(window));
    }

    /// <summary>
    /// Whether the title bar is dark — the window's own attribute, read back rather than trusted.
    /// <see langword="null"/> off Windows and on the headless display.
    /// </summary>
    public static bool? ReadDarkTitleBar(Window window)
    {
        if (!OperatingSystem.IsWindows() || DisplayServer.GetName() == "headless")
        {
            return null;
        }
        return WindowsShell.HasDarkTitleBar(WindowHandle(window));
    }

    /// <summary>The difference between the window's icons and the drawn icon at their sizes.</summary>
    public static (double LargeIcon, double SmallIcon) CompareWindowIcons(Window window)
    {
        if (!OperatingSystem.IsWindows() || DisplayServer.GetName() == "headless")
        {
            // -1 means no comparison was possible, the same value Difference gives for a missing
            // icon.
            return (-1, -1);
        }

        nint handle = WindowHandle(window);
        // Each icon is compared at the size the system uses for it, not at a fixed size.
        var (large, small) = WindowsShell.SystemIconSizes();
        return (
            Difference(WindowsShell.WindowIcon(handle, true, large), large),
            Difference(WindowsShell.WindowIcon(handle, false, small), small));
    }

    /// <summary>Exports the icon PNGs, the .ico and the splash image.</summary>
    public static void MakeIcons()
    {
        // pngs is indexed like IconSizes, so the .ico pairs each size with its own PNG.
        var pngs = new byte[Brand.IconSizes.Count][];
        for (int i = 0; i < Brand.IconSizes.Count; i++)
        {
            int size = Brand.IconSizes[i];
            using var raster = Brand.Raster(Brand.IconSvg, size);
            string path = ProjectSettings.GlobalizePath(Brand.IconPng(size));
            raster.SavePng(path);
            pngs[i] = raster.SavePngToBuffer();
            GD.Print($"[icons] {path} ({pngs[i].Length} bytes)");
        }

        string ico = ProjectSettings.GlobalizePath(Brand.Ico);
        File.WriteAllBytes(ico, IcoFile.FromPngs(Brand.IconSizes, pngs));
        GD.Print($"[icons] {ico} ({Brand.IconSizes.Count} sizes)");

        // The splash comes from the mark, not the app icon, at SplashSize pixels.
        using var mark = Brand.Raster(Brand.MarkSvg, Brand.SplashSize);
        string splash = ProjectSettings.GlobalizePath(Brand.SplashPng);
        mark.SavePng(splash);
        GD.Print($"[icons] {splash}");
    }

    static nint WindowHandle(Window window) =>
        (nint)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle, window.GetWindowId());

    // The relaunch command AppIdentity builds for this launch, with the project path when running in the editor;
    // the .ico is the icon resource where AppIdentity gives none.
    static (string Command, string IconResource) Relaunch(string ico, GameArguments launch)
    {
        string project = OS.HasFeature("editor") ? ProjectSettings.GlobalizePath("res://").TrimEnd('/', '\\') : null!;
        (string command, string iconResource) = AppIdentity.RelaunchCommand(launch, OS.GetExecutablePath(), project);
        // ",0" names the first icon in the .ico. It is used only when AppIdentity gives no icon
        // resource and the .ico exists.
        return (command, iconResource.Length == 0 && ico != null ? ico + ",0" : iconResource);
    }

    static double Difference(Image icon, int size)
    {
        if (icon == null)
        {
            return -1;
        }

        // Both images are disposed here, including the one WindowIcon returned.
        using (icon)
        using (var wanted = Brand.Raster(Brand.IconSvg, size))
        {
            double total = 0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Color have = icon.GetPixel(x, y);
                    Color want = wanted.GetPixel(x, y);
                    // The drawn icon is premultiplied by its alpha before comparing, and the
                    // window icon's own alpha is not compared.
                    total += Mathf.Abs(have.R - want.R * want.A) +
                             Mathf.Abs(have.G - want.G * want.A) +
                             Mathf.Abs(have.B - want.B * want.A);
                }
            }
            // The mean channel difference on a 0–255 scale. At 32 pixels there are 3072 channel
            // values, and an average gap of 0.01 gives 2.55.
            return total / (size * size * 3) * 255;
        }
    }
}
