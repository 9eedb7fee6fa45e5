/*
 * Sizing limits for the workspace in logical units; Default holds the values shown, and any of
 * them can be overridden through init.
 */
namespace AlteTor.Workspace;

public sealed record LayoutRules
{
    public LogicalSize ReferenceWindow { get; init; } = new(1366, 768);
    public LogicalSize MinimumWindow { get; init; } = new(1024, 640);
    public double StatusBarHeight { get; init; } = 32;
    public double HandleThickness { get; init; } = 14;
    public double MinimumZoneWidth { get; init; } = 260;
    public double MinimumZoneHeight { get; init; } = 160;
    public double MinimumGroupSize { get; init; } = 120;
    public LogicalSize MinimumFloating { get; init; } = new(300, 200);
    public double FloatingHeaderHeight { get; init; } = 48;
    public double MinimumStageShare { get; init; } = 0.5;
    /// <summary>
    /// The smallest pop-out window in which a minimum-size zone takes no more than the share left
    /// after the stage, plus the status bar. With the defaults this is 260 / 0.5 = 520 wide and 160
    /// / 0.5 + 32 = 352 high.
    /// </summary>
    public LogicalSize MinimumPopOut => new(
        System.Math.Ceiling(MinimumZoneWidth / (1 - MinimumStageShare)),
        System.Math.Ceiling(MinimumZoneHeight / (1 - MinimumStageShare)) + StatusBarHeight);

    public int ClosedTabLimit { get; init; } = 20;

    public static LayoutRules Default { get; } = new();
}
