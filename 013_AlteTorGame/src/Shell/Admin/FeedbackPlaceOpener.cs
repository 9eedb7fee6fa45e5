using System;
using System.Collections.Generic;
using AlteTor.App.Admin.Inbox;
using AlteTor.App.Feedback;
using AlteTor.Game.Shell;
using AlteTor.Game.Stage;
using AlteTor.Stage;
using AlteTor.Universe;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// Opens the windows a replay plan names. Each becomes a temporary window (disposable, never
/// saved) cascading a little so a multi-view replay is seen whole rather than stacked invisibly;
/// a stage window also gets the captured camera placed and the captured object selected. The
/// object is found by its code.
/// </summary>
public static class FeedbackPlaceOpener
{
    /// <summary>Pixels each extra window is offset by — small, visible, and inside the display.</summary>
    public const int Cascade = 32;

    /// <summary>
    /// The eight-character start shown on a replay window's title, identifying the report it
    /// replays.
    /// </summary>
    public static string LabelOf(Guid feedback) => feedback.ToString("N")[..8];

    /// <summary>Opens one temporary window per plan entry, in plan order, and returns their ids.</summary>
    public static IReadOnlyList<WindowId> Open(ShellContext shell, Guid feedback, ReplayPlan plan)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(plan);
        // "N" gives 32 hex digits without hyphens, so 1234abcd-5678-... becomes "1234abcd".
        var name = LabelOf(feedback);

        // The live main window is the Admin user's frame, so every replay cascades from it —
        // read once, before anything moves.
        var main = shell.NewWindowBounds(shell.Stage.GetWindow());

        // Its count is the cascade step: the first window sits at main's origin, the third at +64,
        // +64.
        var opened = new List<WindowId>();
        foreach (var replay in plan.Windows)
        {
            // Each replay cascades from the live main window, never from the previous one, so
            // moving a window the Admin user dragged cannot shift the next.
            var bounds = main with
            {
                X = main.X + (opened.Count * Cascade),
                Y = main.Y + (opened.Count * Cascade),
            };

            // A stage replay's camera and selection are applied a frame later (below), once the
            // window is on screen and its presentation host is built.
            var id = shell.Workspace.OpenTemporaryWindow(replay.Layout, bounds, replay.Stage, name);
            opened.Add(id);
            // Nothing is deferred when the capture holds neither camera nor selection.
            if (replay.StageAt is not null || replay.Selection is not null)
            {
                // Read now into a local so the deferred call uses this host rather than whatever
                // shell.Host holds a frame later.
                var host = shell.Host;
                Callable.From(() => Apply(host, id, replay.StageAt, replay.Selection)).CallDeferred();
            }
        }
        // An empty plan opens nothing and returns an empty list.
        return opened;
    }

    /// <summary>
    /// Places the named temporary window's stage camera and selection from the capture, by
    /// finding the stage object under its captured code. An unfoundable focus or selection is
    /// quietly skipped: the window still opens at the right place and configuration, just not
    /// framed on what was being looked at.
    /// </summary>
    internal static void Apply(AppHost host, WindowId id, StagePlace? place, SelectionPlace? selection)
    {
        var stage = host.Windows.Shell(id)?.Stage;
        // By the time this deferred call runs, the window may already be closed or its stage off,
        // so nothing is applied.
        if (stage is null || stage.Off)
        {
            return;
        }

        // The camera is placed only when the capture holds a full pan and a positive distance.
        var camera = place?.Camera;
        // Exactly three pan components are required because all three are indexed below.
        if (camera is not null && camera.PanMeters is { Count: 3 } && camera.DistanceMeters > 0
            && stage.ObjectOfCode(place!.Focus) is { } focus)
        {
            stage.PlaceRig(focus, new OrbitView(
                camera.Yaw, camera.Pitch, camera.DistanceMeters,
                new Double3(camera.PanMeters[0], camera.PanMeters[1], camera.PanMeters[2])));
        }

        // Selection is independent of the camera: it is still applied when the camera was skipped.
        if (selection is not null && stage.ObjectOfCode(selection.Code) is { } selected)
        {
            stage.Select(selected);
        }
    }
}
