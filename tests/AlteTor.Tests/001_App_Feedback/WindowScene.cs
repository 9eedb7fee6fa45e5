using AlteTor.Api.Feedback;
using AlteTor.App;
using AlteTor.App.Feedback;

namespace AlteTor.Tests.AppFeedback;

/// <summary>What the window's scene hands the form: a picture, and facts and log lines with private data in them.</summary>
internal sealed class WindowScene(string logLine) : IFeedbackScene
{
    /// <summary>A 2x3 PNG's signature and header chunk: all the stand-in reads of a picture.</summary>
    public static readonly byte[] Png =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 2, 0, 0, 0, 3, 8, 6, 0, 0, 0];

    public static FeedbackFacts Facts() => new(
        new GameFacts("1.0.0", "beta", "65ea728", "2026-10-26T07:29:30Z", null, "en", 42.5),
        new SystemFacts("Linux", "6.8", null, null, "x86_64", "en_GB", "English (UK)", "en"),
        new HardwareFacts("Ryzen 5", 12, 32000, 20000, "Radeon", "AMD", "discrete", null, 512, "forward_plus", "Vulkan 1.3"),
        new ScreenFacts([new MonitorFacts(2560, 1440, 144, 1.25, 120, true)], [new WindowFacts("main", 0, 1280, 800, "windowed", true)]),
        new SettingsFacts(1, 1.25, "standard", "high", 1, true, 0, false, false, "default"),
        new PerformanceFacts(60, 3600, 16.6, 18, 25, 40, 2, 1, 12, 3, [new ViewportTime("main", 4.2)], 900, 300, 1200, "full"),
        new NetworkFacts("connected", true, 35, 0));

    public Task<CapturedShot?> CaptureAsync() => Task.Run<CapturedShot?>(() => new CapturedShot(new PixelSize(2, 3), Png));

    public Task<FeedbackSnapshot> SnapshotAsync() => Task.Run(() => FeedbackSnapshot.Take(
        Facts(),
        new FeedbackPlace([], [], null, ClocksPlace.Of(null, false, null, DateTimeOffset.UtcNow), ["shell.reportFeedback"]),
        [logLine], []));
}
