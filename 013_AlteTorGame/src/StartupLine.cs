using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using AlteTor.App;

namespace AlteTor.Game;

/// <summary>
/// The first client log entry's text: what build this is, which runtime and
/// culture it found, and where its user data folder is - everything support
/// asks first.
/// </summary>
public static class StartupLine
{
    /// <summary>
    /// The entry: version and channel, the engine and CLR versions, whether
    /// culture data came from the operating system (a notable support fact on
    /// some systems), GC shape, build shape, display, resolved locale,
    /// scale, and the user data path.
    /// </summary>
    public static string Describe(string locale, float contentScale)
    {
        // The "string" entry of the version info is the engine's full version text.
        System.Collections.Generic.IDictionary<Godot.Variant, Godot.Variant> engine = Godot.Engine.GetVersionInfo();
        // Invariant formatting makes the line read the same on every machine, which keeps it
        // comparable across support logs.
        return string.Create(CultureInfo.InvariantCulture,
            $"AlteTor {AppIdentity.Version} ({AppIdentity.Channel}): Godot {engine[(Godot.Variant)"string"]}, " +
            $"{RuntimeInformation.FrameworkDescription} ({RuntimeInformation.RuntimeIdentifier}), " +
            $"culture data {(CultureDataIsInvariant() ? "invariant" : "from the OS")}, " +
            $"GC {(GCSettings.IsServerGC ? "server" : "workstation")} {GCSettings.LatencyMode}, " +
            $"debug build {Godot.OS.IsDebugBuild()}, editor binary {Godot.OS.HasFeature("editor")}, " +
            $"display {Godot.DisplayServer.GetName()}, " +
            $"locale {locale} (OS {Godot.OS.GetLocale()}), scale {contentScale:0.##}, user dir {Godot.OS.GetUserDataDir()}");
    }

    // The ICU library can be absent on a Linux base image: an invariant .NET
    // runtime then still starts; the fact the log wants is which one ran.
    static bool CultureDataIsInvariant()
    {
        try
        {
            // In invariant-globalization mode every culture carries invariant data, and its
            // currency symbol is "¤". A runtime that loads the real en-US data gives a different
            // symbol.
            return CultureInfo.GetCultureInfo("en-US").NumberFormat.CurrencySymbol == "¤";
        }
        catch (CultureNotFoundException)
        {
            // A culture that cannot be found is counted as invariant too.
            return true;
        }
    }
}
