using AlteTor.Workspace;

namespace AlteTor.App.Kit;

/// <summary>
/// Where a popup sits, given what it opens on and the edges of the free space it may use.
///
/// A menu on an anchor opens below it, and is taken upward when below has neither the menu's height nor more room than
/// above, at the anchor's x pulled to fit.
///
/// A menu at a point opens with its top-left corner at the point, and flips to the left or above the point on each axis
/// where it would overrun the free space; the result is kept within the free space.
///
/// A menu beside an entry opens to the right of it, else to the left.
///
/// A tooltip opens below its target, else above it, else near the pointer, centred on the pointer's x.
/// </summary>
public static class PopupPlacement
{
    public const double Margin = 4;
    public const double Gap = 4;
    public const double PointerClearance = 20;

    public static LogicalRect Below(LogicalRect anchor, LogicalSize popup, LogicalRect bounds)
    {
        // This can be negative when the anchor sits near the bottom edge.
        var space = bounds.Bottom - Margin - (anchor.Bottom + Gap);
        var spaceAbove = anchor.Y - Gap - (bounds.Y + Margin);
        var x = Horizontal(anchor.X, popup.Width, bounds);
        // A tie goes below. A 200-high menu with 150 free below and 120 above stays below and is
        // cut to 150.
        if (popup.Height <= space || space >= spaceAbove)
        {
            return new LogicalRect(x, anchor.Bottom + Gap, popup.Width, Math.Min(popup.Height, space));
        }
        var height = Math.Min(popup.Height, spaceAbove);
        return new LogicalRect(x, anchor.Y - Gap - height, popup.Width, height);
    }

    // At a point: the top-left corner at the point, flipped to the left of or above the point on the axis it would
    // overrun.
    public static LogicalRect AtPoint(LogicalPoint point, LogicalSize popup, LogicalRect bounds)
    {
        // Height is fitted first, so the flip decision uses the height that will actually be
        // drawn.
        popup = Fit(popup, bounds);
        // Flipping can still overrun on the other side, which the clamp below corrects.
        var left = point.X + popup.Width <= bounds.Right - Margin ? point.X : point.X - popup.Width;
        var top = point.Y + popup.Height <= bounds.Bottom - Margin ? point.Y : point.Y - popup.Height;
        return Clamp(new LogicalRect(left, top, popup.Width, popup.Height), bounds);
    }

    // Beside an entry: right of it when that fits, else left of it, kept within the free space.
    public static LogicalRect Beside(LogicalRect item, LogicalSize popup, LogicalRect bounds)
    {
        popup = Fit(popup, bounds);
        var left = item.Right + popup.Width <= bounds.Right - Margin ? item.Right : item.X - popup.Width;
        return Clamp(new LogicalRect(left, item.Y, popup.Width, popup.Height), bounds);
    }

    // A tooltip at its target: below it when that fits, else above it, else below the pointer when that fits and above it
    // otherwise, kept within the free space.
    public static LogicalRect Tooltip(LogicalRect target, LogicalPoint pointer, LogicalSize tip, LogicalRect bounds)
    {
        var top = target.Bottom + Gap;
        var aboveTop = target.Y - Gap - tip.Height;
        // Centred on the pointer and then pulled inside the edges. At pointer x 300, a 100-wide
        // tip starts at 250.
        var left = Horizontal(pointer.X - tip.Width / 2, tip.Width, bounds);
        if (top + tip.Height <= bounds.Bottom - Margin)
        {
            return new LogicalRect(left, top, tip.Width, tip.Height);
        }
        if (aboveTop >= bounds.Y + Margin)
        {
            return new LogicalRect(left, aboveTop, tip.Width, tip.Height);
        }
        // Neither side of the target fits, so the tip falls back to clearing the pointer by 20
        // below it, or else above it.
        var height = pointer.Y + PointerClearance + tip.Height <= bounds.Bottom - Margin ? pointer.Y + PointerClearance : pointer.Y - PointerClearance - tip.Height;
        return Clamp(new LogicalRect(left, height, tip.Width, tip.Height), bounds);
    }

    // The popup never projects past the free space's height.
    private static LogicalSize Fit(LogicalSize popup, LogicalRect bounds)
    {
        // Only the height is fitted; the width is left to the clamp.
        return popup with { Height = Math.Min(popup.Height, bounds.Height - 2 * Margin) };
    }

    private static double Horizontal(double x, double width, LogicalRect bounds) => Math.Max(bounds.X + Margin, Math.Min(x, bounds.Right - Margin - width));

    private static LogicalRect Clamp(LogicalRect rect, LogicalRect bounds)
    {
        return rect with
        {
            X = Math.Max(bounds.X + Margin, Math.Min(rect.X, bounds.Right - Margin - rect.Width)),
            Y = Math.Max(bounds.Y + Margin, Math.Min(rect.Y, bounds.Bottom - Margin - rect.Height)),
        };
    }
}
