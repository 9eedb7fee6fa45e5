/*
 * Merges package-entry fetches into ranges so that nearby entries can be read as one stretch.
 * Group sorts the fetches by header offset and starts a new span whenever the gap after the
 * previous entry's end exceeds maxGap. Empty input gives an empty list.
 */
namespace AlteTor.UpdateKit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A contiguous stretch of the package and the fetches taken out of it.</summary>
    public sealed record DeltaSpan(
        long Start,
        long End,
        IReadOnlyList<DeltaFetch> Files)
    {

        public long Length => End - Start;

        public static IReadOnlyList<DeltaSpan> Group(IEnumerable<DeltaFetch> fetches, long maxGap)
        {
            ArgumentNullException.ThrowIfNull(fetches);
            List<DeltaSpan> output = [];
            List<DeltaFetch> run = [];
            foreach (DeltaFetch fetch in fetches.OrderBy(fetch => fetch.Entry.HeaderOffset))
            {
                // With maxGap 50, entries 0–100 and 150–300 share a span because a gap of 50 is
                // not more than 50, while an entry starting at 400 opens a new span.
                if (run.Count > 0 && fetch.Entry.HeaderOffset - run[^1].Entry.EndOffset > maxGap)
                {
                    output.Add(Close(run));
                    run = [];
                }
                run.Add(fetch);
            }
            if (run.Count > 0) output.Add(Close(run));
            return output;
        }

        private static DeltaSpan Close(List<DeltaFetch> run)
            => new(run[0].Entry.HeaderOffset, run[^1].Entry.EndOffset, run);
    }
}
