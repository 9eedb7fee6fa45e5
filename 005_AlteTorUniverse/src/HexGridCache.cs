using System.Collections.Concurrent;

namespace AlteTor.Universe;

/// <summary>
/// A process-wide, thread-safe cache of <see cref="HexGrid"/>s by T.  Several threads
/// asking for the same T all get the same instance back.
/// </summary>
public sealed class HexGridCache
{
	/// <summary>
	/// Lazy's default mode runs Build once under a lock. If Build throws, the Lazy keeps the
	/// exception, and later calls for that T throw it again.
	/// </summary>
	private readonly ConcurrentDictionary<int, Lazy<HexGrid>> _grids = [];

	/// <summary>
	/// The grid with the given T, built by <see cref="HexGrid.Build"/> exactly once
	/// even if several threads ask for the same T at the same time:
	/// ConcurrentDictionary.GetOrAdd may construct its value more than once under
	/// contention, so its factory only hands back a Lazy, and only the Lazy that is
	/// kept builds the grid.
	/// </summary>
	public HexGrid Get(int t)
		=> _grids.GetOrAdd(t, key => new Lazy<HexGrid>(() => HexGrid.Build(key))).Value;
}
