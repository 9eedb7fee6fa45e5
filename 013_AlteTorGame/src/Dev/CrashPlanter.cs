using Godot;

namespace AlteTor.Game.Dev;

using System;

using AlteTor.App;

/// <summary>
/// Crashes the game shortly after it opens, to check what a player's client does about it - the feedback the
/// next run offers over it, and the draft it keeps.
/// </summary>
/// <remarks>
/// Turned on with <c>--crash</c> rather than a setting: a preference a player could have switched on while
/// playing would crash them.
/// </remarks>
public partial class CrashPlanter(PlantedCrash crash) : Node
{
    /// <summary>Long enough for the window to open and something to be running over it, short enough not to wait.</summary>
    public const double AfterSeconds = 2;

    /// <summary>
    /// Decides which path Crash takes: Native aborts through the engine, anything else throws.
    /// </summary>
    private readonly PlantedCrash _crash = crash;

    /// <summary>
    /// A parameterless constructor lets Godot create the node itself. That way it defaults to the
    /// managed crash.
    /// </summary>
    public CrashPlanter() : this(PlantedCrash.Managed)
    {
    }

    public override void _Ready()
    {
        // The warning is logged before anything crashes, so the crashed run's log shows the crash
        // was planted.
        AppHost.Of(this).Log.Warning("crash", $"--crash={_crash.ToString().ToLowerInvariant()}: the game crashes in {AfterSeconds} s.");

        // the tree's timer fires on the main thread
        GetTree().CreateTimer(AfterSeconds).Timeout += Crash;
    }

    /// <summary>Reaching the crash goes through the real path each way: the .NET runtime's, or a native abort.</summary>
    private void Crash()
    {
        if (_crash is PlantedCrash.Native)
        {
            // A native abort, which bypasses .NET exception handling altogether.
            OS.Crash("Planted crash (--crash=native).");
        }
        else
        {
            // an exception nothing catches, on a thread of its own
            var thread = new System.Threading.Thread(() => throw new InvalidOperationException("Planted crash (--crash)."))
            {
                IsBackground = true,
                Name = "planted crash",
            };
            // An unhandled exception on any .NET thread ends the process, background or not.
            // Throwing here keeps it from being caught by the engine's handling on the main
            // thread.
            thread.Start();
        }
    }
}
