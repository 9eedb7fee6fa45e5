using System;
using System.Collections.Generic;

namespace AlteTor.Stage;

/// <summary>
/// Where one star's label may go on screen with no overlap. Placement is
/// decided per star rather than per string, against everything already on
/// screen and every label placed before it in the same frame.
///
/// One instance places one frame: <see cref="Start"/> names the text area and
/// the geometry already on screen; each <see cref="Place"/> answers and
/// claims, so the frame's own choices stay apart from one another. Presentation
/// only — nothing here reads or writes galaxy data.
/// </summary>
public sealed class LabelPlacement
{
    /// <summary>
    /// Pixels between a star's light and the label's nearer edge, so the mark
    /// and its name never appear to be one thing.
    /// </summary>
    public const double Gap = 8;

    /// <summary>
    /// Smallest radius in pixels a mark's light is treated as having when the
    /// gap to its label is measured.
    /// </summary>
    public const double MinimumRadius = 3;

    /// <summary>
    /// Breathing room one label may claim around another of its own —
    /// smaller than <see cref="Gap"/>, which already keeps a name off the
    /// mark it points at.
    /// </summary>
    public const double Margin = 3;

    private readonly List<ViewRect> _placed = [];
    private readonly List<ViewRect> _obstacles = [];
    private ViewRect _bounds;

    /// <summary>
    /// Everything claimed so far, in order.
    /// </summary>
    public IReadOnlyList<ViewRect> Placed => _placed;

    /// <summary>
    /// Begins a frame: the area labels must fit in and everything already on
    /// screen that a label may not cover.
    /// </summary>
    public void Start(ViewRect bounds, IReadOnlyList<ViewRect> obstacles)
    {
        ArgumentNullException.ThrowIfNull(obstacles);

        // Starting a frame forgets every plate from the previous one. Obstacles are copied into
        // this instance's own list.
        _bounds = bounds;
        _placed.Clear();
        _obstacles.Clear();
        _obstacles.AddRange(obstacles);
    }

    /// <summary>
    /// A plate hanging by its near edge across the mark's text line from
    /// <c>(x, y)</c>, taken whole or not at all. Right first, then left of
    /// the same line. Null when neither side fits, meaning draw nothing.
    /// </summary>
    public ViewRect? Place(double x, double y, double radiusPx, double width, double height)
    {
        // A mark that lies under something already on screen gets no label.
        foreach (var block in _obstacles)
        {
            // Only the mark's centre point is tested. A mark partly under an obstacle can still be
            // labelled.
            if (block.Contains(x, y))
            {
                return null;
            }
        }

        // Example: a 2 px mark is treated as 3 px, so its plate starts 3 + 8 = 11 px from the
        // centre.
        var reach = Math.Max(radiusPx, MinimumRadius) + Gap;
        // The plate is centred vertically on the mark.
        var top = y - (height / 2);
        var right = new ViewRect(x + reach, top, width, height);
        // The left plate's right edge sits the same reach to the left of x.
        var left = new ViewRect(x - reach - width, top, width, height);

        // The right side always wins when both sides are free.
        ViewRect? plate = Free(right) ? right : Free(left) ? left : null;

        if (plate is { } taken)
        {
            // Only a plate that is returned claims space. A null leaves the frame unchanged.
            _placed.Add(taken);
        }

        return plate;
    }

    private bool Free(ViewRect plate)
    {
        // The plate must lie wholly inside the bounds; partial fits are refused.
        if (!_bounds.Encloses(plate))
        {
            return false;
        }

        foreach (var block in _obstacles)
        {
            if (block.Intersects(plate))
            {
                return false;
            }
        }

        // Neighbours count with their margin, so two labels keep the
        // Margin's worth of air between them.
        foreach (var held in _placed)
        {
            // The margin grows the labels already placed, not the obstacles, so a plate may sit
            // flush against on-screen geometry.
            if (held.Grow(Margin).Intersects(plate))
            {
                return false;
            }
        }

        return true;
    }
}
