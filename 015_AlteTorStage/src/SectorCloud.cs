using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The cloud level of the codec: the whole universe as a field of sectors
/// that a view loads on demand rather than one chunk, each sector's point
/// offset by a fixed jitter derived from its index.
/// </summary>
public static class SectorCloud
{
    /// <summary>
    /// Fraction of a retained cube's half-width that the position spread
    /// applies at everyday settings.
    /// </summary>
    public const double JitterFraction = 0.35;

    /// <summary>
    /// The per-coordinate jitter for a sector's cloud point: offsets of up to
    /// 22.4 light-years on each axis, fixed by the sector's index.
    /// </summary>
    public static (double X, double Y, double Z) JitterOf(SectorIndex index)
    {
        // Unchecked lets the products wrap, and negative indices reinterpret as uint, so every
        // index gets a fixed hash.
        var hash = unchecked(
            ((uint)index.Sx * 73856093u)
            ^ ((uint)index.Sy * 19349663u)
            ^ ((uint)index.Sz * 83492791u));

        var reach = 22.4;

        // hash, hash + 1 and hash + 2 feed Mix separately, giving each axis its own value from one
        // index.
        return (Unit(Mix(hash)) * reach, Unit(Mix(hash + 1)) * reach, Unit(Mix(hash + 2)) * reach);
    }

    private static uint Mix(uint value)
    {
        unchecked
        {
            value ^= value >> 16;
            value *= 0x7FEB352D;
            value ^= value >> 15;
            value *= 0x846CA68B;
            value ^= value >> 16;
        }

        return value;
    }

    /// <summary>
    /// The low 24 bits map linearly onto [-1, 1], with 0 giving -1 and 0xFFFFFF giving 1. Each axis
    /// offset therefore lies in [-22.4, 22.4].
    /// </summary>
    private static double Unit(uint hash) => ((hash & 0xFFFFFF) / 16777215.0 * 2.0) - 1.0;
}
