using System;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// How one screen reads the motion setting and the UI clock from its host.
/// </summary>
public static class KitMotion
{
    /// <summary>Whether the host asks motion to step aside.</summary>
    /// <param name="node">The control asking; reads the host from the tree above it.</param>
    public static bool Reduced( Node node ) => AppHost.Of( node ).ThemeOptions.ReducedMotion;

    /// <summary>The UI clock's time in seconds, or the fixed instant when one is given.</summary>
    /// <param name="node">The control asking; reads the host from the tree above it.</param>
    /// <param name="fixedTime">The instant tests assume, or null to read the host's clock.</param>
    public static double Time( Node node, double? fixedTime )
    {
        // Throws on a null node even when a fixed time is given, so a bad call fails the same way
        // in tests.
        ArgumentNullException.ThrowIfNull( node );

        // A fixed time of zero still wins; only null falls through to the host's clock.
        return fixedTime ?? AppHost.Of( node ).UiClock.Seconds;
    }
}
