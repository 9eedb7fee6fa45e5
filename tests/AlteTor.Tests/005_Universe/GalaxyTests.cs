/*
 * Checks that a galaxy sector is generated the same way from the same density table, and that
 * SectorCache builds each sector once and hands back one shared object. It also checks that
 * DensityTable.Decode takes the embedded grid but throws on altered or short bytes. Neighbourhood
 * gathers the stars around the stage's home once, through a GalaxyField over its own cache, and
 * SystemTests builds its systems from that list.
 */
using AlteTor.Stage;
using AlteTor.Universe;
using Xunit;

namespace AlteTor.Tests.Universe;

public sealed class GalaxyTests
{
    [Fact]
    public void A_sector_regenerates_the_same_stars_and_the_cache_serves_them()
    {
        var table = DensityTable.LoadV1();
        var home = Galaxy.SectorOf(CoreHighlight.ProvisionalLy.X, 0, CoreHighlight.ProvisionalLy.Z);
        var sector = Galaxy.Generate(table, home);

        Assert.NotEmpty(sector.Stars);
        // A table loaded afresh yields equal stars, so the result depends only on the table's
        // contents and the sector.
        Assert.Equal(sector.Stars, Galaxy.Generate(DensityTable.LoadV1(), home).Stars);
        var cache = new SectorCache(table, 96);
        Assert.Equal(sector.Stars, cache.Get(home).Stars);
        Assert.Same(cache.Get(home), cache.Get(home));
        // Three Get calls on the same sector still leave Generated at 1: the first builds it and
        // the others return the cached instance.
        Assert.Equal(1, cache.Generated);
        // The stage's home is a G star of that neighbourhood, and the galaxy draws every class the
        // system generator branches on.
        Assert.Equal(StarClass.G, CoreHighlight.HomeStar(cache).Class);
        // Order sorts the distinct classes by enum value, so the expected list is written in that
        // order.
        Assert.Equal([StarClass.OB, StarClass.G, StarClass.K, StarClass.M],
            Neighbourhood.Stars.Select(star => star.Class).Distinct().Order());
    }

    [Fact]
    public void The_shipped_grid_passes_its_checks_and_a_damaged_one_is_refused()
    {
        using var stream = typeof(DensityTable).Assembly.GetManifestResourceStream("density-v1/table.bin")!;
        var bytes = new byte[DensityTable.FileBytes];
        stream.ReadExactly(bytes);
        var table = DensityTable.Decode(bytes);
        Assert.Equal(GalaxyComponent.Core, table.ComponentAt(0, 0));
        Assert.Equal(GalaxyComponent.Disk, table.ComponentAt(1e6, 0));
        Assert.True(table.DensityAt(0, 0, 0) > table.DensityAt(30_000, 0, 0));

        var badTag = (byte[])bytes.Clone();
        badTag[^1] = 4;
        Assert.Throws<ArgumentException>(() => DensityTable.Decode(badTag));
        var flat = (byte[])bytes.Clone();
        // Zeroing eight bytes at this offset must fail Decode's checks, as must the last byte set
        // to 4 above and a span one byte short below.
        Array.Clear(flat, 8 * 256 * 256, 8);
        Assert.Throws<ArgumentException>(() => DensityTable.Decode(flat));
        Assert.Throws<ArgumentException>(() => DensityTable.Decode(bytes.AsSpan(1)));
    }
}

/// <summary>The galaxy stars around the stage's home, as the game's field gathers them.</summary>
internal static class Neighbourhood
{
    /// <summary>
    /// Built once by the static initializer and shared by every test that reads it.
    /// </summary>
    public static IReadOnlyList<GalaxyStar> Stars { get; } = Gather();

    private static IReadOnlyList<GalaxyStar> Gather()
    {
        var field = new GalaxyField(new SectorCache(DensityTable.LoadV1(), 96));
        field.Update(CoreHighlight.ProvisionalLy, int.MaxValue);
        return field.Stars;
    }
}
