/*
 * Checks that LaunchOptions.Parse honours development switches only in development builds.
 */
using AlteTor.App;
using AlteTor.App.Harness;
using AlteTor.Core.Logging;
using AlteTor.Stage;

namespace AlteTor.Tests.App.Shell;

public sealed class LaunchTests
{
    [Fact]
    public void A_release_build_ignores_switches_with_a_warning_and_a_development_build_reads_them()
    {
        string[] args = ["--fixture=signed-in", "--size=1366x768", "--quality=low"];

        var release = LaunchOptions.Parse(args, developmentBuild: false);
        Assert.Null(release.Fixture);
        Assert.Null(release.Size);
        // One warning lists all the ignored switches in the order given.
        Assert.Equal(["Release builds ignore development switches: --fixture=signed-in --size=1366x768 --quality=low"], release.Warnings);

        var development = LaunchOptions.Parse([.. args, "--scale=300", "--api=http://localhost:5080/v1"], developmentBuild: true);
        Assert.Equal("signed-in", development.Fixture);
        Assert.Equal(new PixelSize(1366, 768), development.Size);
        Assert.Equal(QualityTier.Low, development.Quality);
        // Both --scale=300 and this --api value come back null, each adding one of the two
        // warnings.
        Assert.Null(development.ScalePercent);
        Assert.Null(development.Api);
        Assert.Equal(2, development.Warnings.Count);
        // No arguments returns the shared Defaults instance itself.
        Assert.Same(LaunchOptions.Defaults, LaunchOptions.Parse([], developmentBuild: false));
    }
}
