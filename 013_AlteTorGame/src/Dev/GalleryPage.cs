/*
 * Describes a gallery page by id, title, component list, stage frame and a builder that receives a
 * context. The context gathers callbacks through WhenShown; Shown first freezes kit animations at
 * FixedTime when it is set, then runs those callbacks in the order they were registered.
 */
using System;
using System.Collections.Generic;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Dev;

public sealed record GalleryPage(
    string Id,
    Func<Msg> Title,
    IReadOnlyList<string> Components,
    StageFrame Stage,
    Func<GalleryPageContext, Control> Build)
{
    /// <summary>
    /// Builds a new GalleryEntry on each access and leaves out Title and Build.
    /// </summary>
    public GalleryEntry Entry => new GalleryEntry(Id, Components, Stage);
}

public sealed class GalleryPageContext
{
    public double? FixedTime { get; init; }

    public void WhenShown(Action<Control> open)
    {
        _opened.Add(open);
    }

    public void Shown(Control page)
    {
        ArgumentNullException.ThrowIfNull(page);

        // Freezing runs before the callbacks, so they see controls already held.
        if (FixedTime is { } time)
        {
            Hold(page, time);
        }

        foreach (var open in _opened)
        {
            open(page);
        }
    }

    /// <summary>
    /// Recurses depth-first through the whole subtree, including internal children; progress bars
    /// get the time without a redraw.
    /// </summary>
    private static void Hold(Node node, double time)
    {
        switch (node)
        {
            case KitSpinner spinner:
                spinner.FixedTime = time;
                spinner.QueueRedraw();
                break;

            case KitSkeleton skeleton:
                skeleton.FixedTime = time;
                skeleton.QueueRedraw();
                break;

            case KitProgress progress:
                progress.FixedTime = time;
                break;
        }

        foreach (var child in node.GetChildren(true))
        {
            Hold(child, time);
        }
    }

    /// <summary>
    /// Callbacks are never removed, so a second Shown call runs them again.
    /// </summary>
    private readonly List<Action<Control>> _opened = new List<Action<Control>>();
}
