/*
 * Checks the visual test harness: golden-image comparison with a tolerance and masks, and a flash
 * analyzer that counts flashes over time. Images are built with PixelImage.Filled and edited pixel
 * by pixel, so every expected count can be traced by hand.
 */
using AlteTor.App;
using AlteTor.App.Harness;

namespace AlteTor.Tests.App.Shell;

public sealed class HarnessTests
{
    private static readonly Pixel Black = new(0, 0, 0);

    [Fact]
    public void A_capture_is_judged_against_its_golden_within_the_tolerance()
    {
        var golden = PixelImage.Filled(10, 10, new Pixel(100, 100, 100));
        var capture = golden.Copy();
        capture[0, 0] = new Pixel(102, 100, 100);
        capture[1, 0] = new Pixel(140, 100, 100);
        var size = new PixelSize(10, 10);

        // A red delta of 2 stays within the first tolerance value and is marked near; 40 exceeds
        // it and is marked off, so 1 of 100 pixels is off with a maximum delta of 40.
        var within = ImageComparison.Compare(capture, golden, new GoldenTolerance(2, 0.01));
        Assert.Equal((1L, 40), (within.OffPixels, within.MaxDelta));
        Assert.Equal(ImageComparison.OffMark, within.Diff![1, 0]);
        Assert.Equal(ImageComparison.NearMark, within.Diff[0, 0]);
        // Judged against the default tolerance, this comparison passes.
        Assert.Equal(GoldenStatus.Passed, GoldenResult.Of("menu/main", size, size, within, GoldenTolerance.Default).Status);

        // Masking the moved pixel away leaves nothing off even at no tolerance.
        var strict = new GoldenTolerance(0, 0);
        Assert.Equal(GoldenStatus.Failed, GoldenResult.Of("menu/main", size, size, ImageComparison.Compare(capture, golden, strict), strict).Status);
        // A rectangle at the origin two wide and one high covers both changed pixels.
        Assert.True(ImageComparison.Compare(capture, golden, strict, [new PixelRect(0, 0, 2, 1)]).Passed);

        var resized = ImageComparison.Compare(PixelImage.Filled(12, 10, Black), golden, GoldenTolerance.Default);
        var result = GoldenResult.Of("menu/main", new PixelSize(12, 10), size, resized, GoldenTolerance.Default);
        // Differing sizes give SizeChanged, and no diff file is recorded.
        Assert.Equal(GoldenStatus.SizeChanged, result.Status);
        Assert.Null(result.DiffFile);
        Assert.Contains("\"status\": \"size-changed\"", result.ToJson());
        // A golden name climbing out with .. is rejected.
        Assert.Throws<ArgumentException>(() => GoldenResult.Missing("../escape", size));
    }

    [Fact]
    public void The_flash_analyzer_counts_flashes_in_the_worst_second()
    {
        var white = PixelImage.Filled(6, 6, new Pixel(255, 255, 255));
        var red = PixelImage.Filled(6, 6, new Pixel(255, 0, 0));
        var dark = PixelImage.Filled(6, 6, Black);

        // Ten frames a second between black and white: nine counting frames, four flashes, none red.
        var blinking = new FlashAnalyzer(6, 6);
        for (var frame = 0; frame < 10; frame++) blinking.Add(frame / 10.0, frame % 2 == 0 ? dark : white);
        Assert.Equal(new FlashReport(4, 0), blinking.Report);

        // Saturated red against black counts as red too.
        var alarm = new FlashAnalyzer(6, 6);
        for (var frame = 0; frame < 10; frame++) alarm.Add(frame / 10.0, frame % 2 == 0 ? dark : red);
        // Red frames give the same four flashes, each also counted as red.
        Assert.Equal(new FlashReport(4, 4), alarm.Report);

        // One change a second never puts two counting frames in the same second.
        var slow = new FlashAnalyzer(6, 6);
        for (var frame = 0; frame < 5; frame++) slow.Add(frame, frame % 2 == 0 ? dark : white);
        Assert.Equal(new FlashReport(0, 0), slow.Report);
        // A frame time earlier than the last one added is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => slow.Add(1, dark));
    }
}
