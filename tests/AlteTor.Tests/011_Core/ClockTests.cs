/*
 * Drives ServerClock, ClockWatchdog and UniverseClock with a TestClock whose monotonic ticks and
 * wall time are moved by hand. A wall-time move that the ticks do not match raises Jumped, clears
 * the server clock's synchronisation and logs one line. UniverseClock advances from its last
 * update with server time and holds while paused.
 */
using AlteTor.Core;
using AlteTor.Core.Logging;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class ClockTests
{
    private static readonly DateTimeOffset Noon = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void The_server_clock_follows_a_reading_and_the_watchdog_reports_a_jump()
    {
        TestClock time = new(Noon);
        ServerClock server = new(time);
        DateTimeOffset serverNow = Noon.AddMinutes(5);
        server.AddSample(serverNow, TimeSpan.FromMilliseconds(200));
        time.Advance(TimeSpan.FromSeconds(1));
        // The sample counts half the 200 ms round trip after the server read it, so one second
        // later Now is serverNow plus 100 + 1000 = 1100 ms.
        Assert.Equal(serverNow.AddMilliseconds(1100), server.Now);
        Assert.True(server.IsSynchronized);

        RecentLogLines recent = new(linesKept: 10, linesSent: 10);
        using ClientLog log = new(time, [recent]);
        ClockWatchdog watchdog = new(time, server, log);
        List<ClockJump> jumps = [];
        watchdog.Jumped += jumps.Add;
        watchdog.Tick();
        time.Advance(TimeSpan.FromSeconds(1));
        watchdog.Tick();
        Assert.Empty(jumps);

        // Ticks move one second while wall time moves six, and the watchdog reports a Wall of six
        // seconds.
        time.Ticks += TimeSpan.FromSeconds(1).Ticks;
        time.Wall += TimeSpan.FromSeconds(6);
        watchdog.Tick();
        log.Flush();

        Assert.Equal(TimeSpan.FromSeconds(6), Assert.Single(jumps).Wall);
        Assert.False(server.IsSynchronized);
        Assert.Contains("Time jumped", Assert.Single(recent.Lines()));
    }

    [Fact]
    public void The_median_outvotes_one_outlier_and_the_universe_clock_counts_pauses_and_maintenance()
    {
        TestClock time = new(Noon);
        ServerClock server = new(time);
        foreach (int offset in new[] { 10, 11, 12, 13, 600 })
        {
            server.AddSample(Noon.AddSeconds(offset), TimeSpan.Zero);
        }

        // With zero round trips, the median of offsets 10, 11, 12, 13 and 600 seconds is 12, so
        // the 600 outlier has no effect.
        Assert.Equal(Noon.AddSeconds(12), server.Now);

        UniverseClock universe = new(server);
        int maintenanceChanges = 0;
        universe.MaintenanceChanged += () => maintenanceChanges++;
        universe.Update(5000, server.Now, paused: false, reason: null);
        time.Advance(TimeSpan.FromSeconds(2));
        // Universe time grows by 1000 per second of server time here: 5000 + 2 × 1000 = 7000.
        Assert.Equal(7000, universe.NowUt);

        MaintenanceWindow window = new("w1", Noon, Noon.AddHours(1), StartedAt: Noon, "Down", "Fora");
        universe.Update(7000, server.Now, paused: true, reason: "maintenance", window);
        time.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal(7000, universe.NowUt);
        Assert.True(universe.UnderMaintenance);
        Assert.Equal(2, maintenanceChanges);
    }
}
