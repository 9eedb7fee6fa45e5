namespace AlteTor.Universe
{
    /// <summary>
    /// Mulberry32: 32-bit state, integer-only mixing, no floating-point in state evolution —
    /// bit-for-bit identical across platforms. Seeded from an FNV-1a hash or an explicit constant.
    /// </summary>
    public sealed class Mulberry32
    {
        private uint _state;

        public Mulberry32(uint seed) => _state = seed;

        /// <summary>
        /// Next integer increment + two xorshift + imul; result as uint divided by 2^32.
        /// </summary>
        public double Next()
        {
            // The sum relies on unsigned wraparound modulo 2^32.
            _state += 1831565813u;                            // 0x6D2B79F5
            uint a = (_state ^ (_state >> 15)) * (_state | 1u);
            a = (a + ((a ^ (a >> 7)) * (a | 61u))) ^ a;
            // The largest uint divided by 2^32 is below 1, so the result lies in [0, 1).
            return (a ^ (a >> 14)) / 4294967296.0;
        }
    }
}
