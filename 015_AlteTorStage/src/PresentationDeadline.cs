namespace AlteTor.Stage;

/// <summary>
/// The period presentation clocks run against: the tier's frame budget at the
/// display's refresh rate, and the one decision over what a measured cadence means
/// against it.
/// </summary>
public static class PresentationDeadline
{
    /// <summary>
    /// The slack a cadence may carry before it reads as a drop rather than the display's
    /// own quantisation.
    /// </summary>
    public const double Slack = 1.5;

    /// <summary>
    /// The display's rate when nothing measured it.
    /// </summary>
    public const double DefaultRefreshHz = 60;

    /// <summary>
    /// The GPU budget's frame period. An untimed tier asks for nothing; a nonsense
    /// display rate falls back to the default.
    /// </summary>
    public static double PeriodMs(StageRate rate, double refreshHz, int tierCap = 60)
    {
        var target = StageBudget.TargetFps(rate, tierCap);
        // An untimed tier gives an infinite period, against which Missed never fires.
        if (target <= 0) return double.PositiveInfinity;

        var hz = refreshHz > 0 ? refreshHz : DefaultRefreshHz;
        // The slower of tier and display sets the period: a 30 fps tier at 60 Hz gives 33.3 ms.
        return 1000 / Math.Min(target, hz);
    }

    /// <summary>
    /// The window thread's swap interval in milliseconds: the refresh period, raised to
    /// the loop's sleep and to the frame-rate ceiling's period.
    /// </summary>
    public static double WindowPeriodMs(double refreshHz, double loopSleepMs, int maxFps)
    {
        var refresh = RefreshPeriodMs(refreshHz);
        // A non-finite sleep is ignored.
        if (double.IsFinite(loopSleepMs)) refresh = Math.Max(refresh, loopSleepMs);
        // At 144 Hz, a 5 ms sleep and a 60 fps cap give 16.7 ms. A cap of zero or less adds
        // nothing.
        return maxFps > 0 ? Math.Max(refresh, 1000.0 / maxFps) : refresh;
    }

    /// <summary>
    /// The display's refresh period, with the unmeasured fallback applied.
    /// </summary>
    public static double RefreshPeriodMs(double refreshHz) => 1000 / (refreshHz > 0 ? refreshHz : DefaultRefreshHz);

    /// <summary>
    /// Whether a measured interval blew the period.
    /// </summary>
    public static bool Missed(double intervalMs, double periodMs) => intervalMs > periodMs * Slack;
}
