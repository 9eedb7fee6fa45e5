using System.Globalization;
using AlteTor.App;
using AlteTor.Game.Shell;
using AlteTor.Stage;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Dev;

/// <summary>Lands a parsed <see cref="LaunchOptions"/> on the running shell.
///
/// The paths are the ones a person takes: a named panel opens through the shell's
/// layout, the camera is placed through the stage, and a planted crash goes through
/// <see cref="CrashPlanter"/>.</summary>
public static class LaunchSwitches
{
    /// <summary>Applies the switches and returns what could not be honoured rather
    /// than throwing: a screenshot over a missing fixture is still wanted, with the
    /// miss written beside it.</summary>
    public static IReadOnlyList<string> Apply(StageShell shell, LaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(options);
        var notes = new List<string>();

        // Background, panel, framing and camera go in that order. The crash planter joins last,
        // after every other switch has been applied.
        if (options.NoStage) shell.ShowFlatBackground();

        if (options.Open is { } panel) shell.Layout.Open(panel);

        if (options.Stage is { } address && !shell.Stage.FrameAt(address))
        {
            notes.Add($"--stage={address}: nothing on the stage has that address.");
        }

        if (options.StageCamera is { } requested)
        {
            // The returned view is where the rig actually put the camera, which may differ from
            // the request.
            var placed = shell.Stage.PlaceCamera(requested);
            // Yaw is not compared. An asked distance of zero passes only on an exact match, since
            // the relative bound is then zero.
            if (!Same(placed, requested))
            {
                // Invariant culture keeps '.' decimals, so the note echoes the switch as typed.
                // Pitch prints to one place, with 12.34 shown as 12.3.
                notes.Add(string.Create(CultureInfo.InvariantCulture,
                    $"--stage-camera={requested.YawDegrees},{requested.PitchDegrees},{requested.DistanceRadii}: the camera " +
                    $"stops at the rig's limits, at pitch {placed.PitchDegrees:0.#}° and {placed.DistanceRadii:0.##} radii."));
            }
        }

        if (options.Crash is { } kinds)
        {
            shell.AddChild(new CrashPlanter(kinds), false, Node.InternalMode.Disabled);
        }
        return notes;
    }

    /// <summary>Equal to a tolerance, not exactly: the camera writes both fields
    /// through its own setters, and a test that asked for 0.25 radii must not be
    /// refused because 0.25 arrived as 0.2500000000000001.</summary>
    private static bool Same(StageCameraView placed, StageCameraView asked) =>
        Math.Abs(placed.PitchDegrees - asked.PitchDegrees) < 1e-6 &&
        Math.Abs(placed.DistanceRadii - asked.DistanceRadii) <= 1e-6 * asked.DistanceRadii;
}
