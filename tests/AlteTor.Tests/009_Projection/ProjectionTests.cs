using AlteTor.Projection;

namespace AlteTor.Tests.Projecting;

public sealed class ProjectionTests
{
    [Fact]
    public void A_value_ramps_from_its_anchor_holds_at_its_clamp_and_goes_stale_past_the_horizon()
    {
        // 100 at t = 0, rising 360 an hour for an hour, then falling 720 an hour, never below 0, until t = 3 h.
        var projection = new AlteTor.Projection.Projection(100, 0, [new(3600, 360), new(10800, -720, ClampMin: 0)], Estimate: false, SeenAt: 0);

        Assert.Equal(new ProjectedValue(100, false), projection.ValueAt(-5));
        Assert.Equal(new ProjectedValue(280, false), projection.ValueAt(1800));
        Assert.Equal(new ProjectedValue(100, false), projection.ValueAt(5400));
        Assert.Equal(new ProjectedValue(0, false), projection.ValueAt(7200));
        Assert.Equal(new ProjectedValue(0, true), projection.ValueAt(20000));
    }
}
