using System;
using System.Collections.Generic;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// Generated sectors held while zooming, bounded and indexed by sector rather
/// than by array position. Generation is the designed path — the Density API
/// owns it — so "stream" here is a cache over <see cref="Galaxy.Generate"/>,
/// not an IO layer. The cache's job is to keep the sectors a view is
/// combining in existence between frames without regenerating them, and to let
/// go of sectors that have left view rather than growing without bound.
/// </summary>
public sealed class SectorCache
{
    /// <summary>
    /// Sectors a default cache holds — a frame's few neighbourhoods plus slack,
    /// never the galaxy.
    /// </summary>
    public const int DefaultCapacity = 96;

    private readonly DensityTable _table;
    private readonly int _capacity;
    private readonly Dictionary<SectorIndex, Entry> _sectors = [];
    private readonly HashSet<SectorIndex> _kept = [];
    private long _tick;

    public SectorCache(DensityTable table, int capacity = DefaultCapacity)
    {
        ArgumentNullException.ThrowIfNull(table);
        // At least one sector must fit.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _table = table;
        _capacity = capacity;
    }

    public DensityTable Table => _table;

    /// <summary>
    /// Sectors generated over the cache's life — misses, not requests of them.
    /// </summary>
    public int Generated { get; private set; }

    /// <summary>
    /// Sectors currently held.
    /// </summary>
    public int Count => _sectors.Count;

    /// <summary>
    /// Only a lookup, so it does not refresh LastUse.
    /// </summary>
    public bool Holds(SectorIndex index) => _sectors.ContainsKey(index);

    /// <summary>
    /// The sector, generated on first ask and returned unchanged afterwards.
    /// </summary>
    public Sector Get(SectorIndex index)
    {
        // The tick advances on every Get, hit or miss, so LastUse orders sectors by their latest
        // request.
        _tick++;

        if (_sectors.TryGetValue(index, out var entry))
        {
            entry.LastUse = _tick;
            return entry.Sector;
        }

        // The fresh entry carries the newest tick, so trimming removes it only when every other
        // held sector is kept.
        var sector = Galaxy.Generate(_table, index);
        Generated++;
        _sectors[index] = new Entry(sector) { LastUse = _tick };
        Trim();
        return sector;
    }

    /// <summary>
    /// Marks the sectors a frame is combining so trimming prefers them for
    /// retention over ones that have only passed through.
    /// </summary>
    public void Keep(IEnumerable<SectorIndex> indices)
    {
        ArgumentNullException.ThrowIfNull(indices);

        // Replaces the previous keep set rather than adding to it. Trimming at once lets a
        // shrunken set release any overflow.
        _kept.Clear();
        _kept.UnionWith(indices);
        Trim();
    }

    private void Trim()
    {
        while (_sectors.Count > _capacity)
        {
            SectorIndex? victim = null;
            var oldest = long.MaxValue;

            // The least recently used sector outside the keep set goes first. Each eviction is a
            // full scan of the held sectors.
            foreach (var (index, entry) in _sectors)
            {
                if (!_kept.Contains(index) && entry.LastUse < oldest)
                {
                    oldest = entry.LastUse;
                    victim = index;
                }
            }

            if (victim is not { } gone)
            {
                // Everything held is needed right now. Exceeding the bound is
                // correct then: the sectors are being used, and dropping one
                // only to regenerate it next frame would be the cost this
                // class exists to avoid.
                return;
            }

            _sectors.Remove(gone);
        }
    }

    private sealed class Entry(Sector sector)
    {
        public Sector Sector { get; } = sector;
        public long LastUse { get; set; }
    }
}
