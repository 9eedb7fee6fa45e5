using AlteTor.Workspace;

namespace AlteTor.Game.Dev;

/// <summary>The measures the run's default layout is laid out with: the Explore preset's right
/// zone, and the free width from which the shortcuts float over the stage.</summary>
public static class DefaultLayouts
{
    /// <summary>The free centre width from which the shortcuts float over the stage rather than
    /// wait as a tab.</summary>
    public const double FloatingMinimumWidth = 900;

    /// <summary>The Explore preset's right-zone width in a window of this size: the preset's width,
    /// scaled down with a window narrower than the reference and never under the zone minimum.</summary>
    public static double InspectorWidth(LogicalSize window)
    {
        var rules = LayoutRules.Default;
        var preset = LayoutPresets.Explore.Zones.Single(zone => zone.Side == ZoneSide.Right).Size;
        return Math.Max(rules.MinimumZoneWidth, preset * Math.Min(1, window.Width / rules.ReferenceWindow.Width));
    }
}
