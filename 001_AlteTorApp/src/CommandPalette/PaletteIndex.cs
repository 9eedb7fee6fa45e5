namespace AlteTor.App.CommandPalette;

using System.Numerics;
using AlteTor.Localization;

/// <summary>
/// In memory fuzzy search for the command palette. Builds once from every
/// row, folds each searchable name the same way the query is folded, and
/// ranks matches by kind: an exact name, a name start, a word start, any
/// substring, every query word starting a word, an in order subsequence,
/// and, when too few rows matched, a single typo in a word of four or more
/// letters.
/// </summary>
sealed public class PaletteIndex<T> {
    sealed record Entry(T Item, Name[] Names, string SortKey);

    /// <summary>One searchable sense: the folded text, with a per character
    /// map back into the original text so a hit can report which source
    /// characters matched rather than folded positions.</summary>
    /// <param name="Mask">One bit per character class in the folded text, for
    /// the cheap rejection of impossible candidates.</param>
    /// <param name="StartMask">The bits of the characters at word starts, used
    /// to reject single character queries early.</param>
    sealed record Name(string Folded, int[] Origins, ulong Mask, int[] WordStarts, ulong StartMask) {
        /// <summary>Folds the text with <see cref="TextFolding.Fold(string, out int[])"/>
        /// and records where each word starts.</summary>
        public static Name Of(string text) {
            var folded = TextFolding.Fold(text, out var origins);
            var starts = new List<int>();
            for (var index = 0; index < folded.Length; index++) {
                if (char.IsLetterOrDigit(folded[index]) && IsWordStart(folded, index)) starts.Add(index);
            }

            return new Name(folded, origins, LettersOf(folded), [.. starts], LettersOf(string.Concat(starts.Select(start => folded[start]))));
        }

        public static bool IsWordStart(string text, int index) =>
            index == 0 || !char.IsLetterOrDigit(text[index - 1]);

        public static int WordLength(string text, int start) {
            var end = start;
            while (end < text.Length && char.IsLetterOrDigit(text[end])) end++;
            return end - start;
        }
    }

    readonly record struct Candidate(int Entry, int NameIndex, int Score, int At, int Kind);

    /// <summary>
    /// Kinds are 100 apart, a position penalty takes at most 10 points and a boost at most 50, so a
    /// boost never lifts a row past a better kind. For example, Anywhere 600 + 50 = 650 stays under
    /// EveryWord 700, and Subsequence keeps at least 410, above Typo's 350 ceiling.
    /// </summary>
    const int Exact = 1000, Start = 900, WordStart = 800, EveryWord = 700, Anywhere = 600, Subsequence = 500, Typo = 300;

    /// <summary>Each boost step adds a few points, capped so a boosted row
    /// only reorders rows of a similar match quality.</summary>
    const int BoostStep = 5, MaxBoost = 10;

    readonly Entry[] _entries;

    /// <summary>Per query marks of the rows that matched in the main pass,
    /// so the typo pass skips them.</summary>
    readonly bool[] _matched;

    /// <summary>Each row's place in the order by sort key, then build order,
    /// used as the tie break between equal scores.</summary>
    readonly int[] _rank;

    /// <summary>The rows the last query matched: a query that extends it can
    /// only match among these.</summary>
    List<int>? _lastPool;
    string _lastQuery = "";

    /// <summary>Builds the index from every row. The callback names all
    /// searchable senses of a row; blanks and duplicate folded names are
    /// skipped, and the first name is the row's sort key.</summary>
    public PaletteIndex(IEnumerable<T> items, Func<T, IReadOnlyList<string>> names) {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(names);
        _entries = items.Select(item => {
            var built = names(item).Where(name => !string.IsNullOrEmpty(name)).Select(Name.Of)
                .DistinctBy(name => name.Folded, StringComparer.Ordinal).ToArray();
            // A row with no usable names gets an empty sort key and can never match.
            return new Entry(item, built, built.Length == 0 ? "" : built[0].Folded);
        }).ToArray();
        _matched = new bool[_entries.Length];
        _rank = new int[_entries.Length];
        var order = Enumerable.Range(0, _entries.Length).ToArray();

        // Ordinal sort key first, then the built position.
        Array.Sort(order, (a, b) => {
            var byKey = string.CompareOrdinal(_entries[a].SortKey, _entries[b].SortKey);
            // Falling back to the build position makes the order total, so equal sort keys still
            // get a fixed rank.
            return byKey != 0 ? byKey : a.CompareTo(b);
        });
        // This stores each row's place, the inverse of the sorted order.
        for (var place = 0; place < order.Length; place++) _rank[order[place]] = place;
    }

    public int Count => _entries.Length;

    /// <summary>Returns up to <paramref name="limit"/> hits, best first, at
    /// most one per row.</summary>
    /// <param name="boost">Optional per row lift, clamped to
    /// <see cref="MaxBoost"/> steps.</param>
    public IReadOnlyList<PaletteHit<T>> Search(string query, int limit, Func<T, int>? boost = null) {
        ArgumentNullException.ThrowIfNull(query);
        var q = Normalize(query);
        // A blank query or a nonpositive limit returns early and leaves the reusable pool
        // unchanged.
        if (q.Length == 0 || limit <= 0) return [];
        var words = q.Split(' ');
        var mask = LettersOf(q);
        var worse = Comparer<Candidate>.Create(Compare);
        // The comparer ranks worse candidates lower, so this min heap keeps the worst kept hit at
        // its root, ready to be evicted.
        var best = new PriorityQueue<Candidate, Candidate>(limit + 1, worse);
        // The marks are shared across queries, so they are cleared first.
        Array.Clear(_matched);

        // Reuse the previous matches when this query extends a query of at
        // least two characters.
        var pool = _lastPool is not null && _lastQuery.Length >= 2 && q.StartsWith(_lastQuery, StringComparison.Ordinal)
            ? _lastPool : null;
        var survivors = new List<int>();
        // A one character query also demands a letter at a word start, so a row it rejected may
        // still match once more is typed. That is why the reused pool needs a previous query of
        // two or more characters.
        var total = pool?.Count ?? _entries.Length;
        for (var at = 0; at < total; at++) {
            var index = pool is null ? at : pool[at];
            if (!BestMatch(_entries[index], q, words, mask, out var candidate)) continue;
            _matched[index] = true;
            survivors.Add(index);
            // BestMatch leaves Entry at 0, so the real row index and the boost are set here.
            Offer(best, worse, candidate with { Entry = index, Score = candidate.Score + Boost(_entries[index], boost) }, limit);
        }

        _lastQuery = q;
        _lastPool = survivors;
        // A typo needs a word of four or more letters, so shorter queries skip this pass. Typo
        // hits never join the reusable pool.
        if (best.Count < limit && words.Any(word => word.Length >= 4))
            // Too few matches: try rows that did not match, allowing one typo.
            for (var index = 0; index < _entries.Length; index++) {
                if (_matched[index]) continue;
                if (TypoMatch(_entries[index], words, mask, out var candidate))
                    Offer(best, worse, candidate with { Entry = index, Score = candidate.Score + Boost(_entries[index], boost) }, limit);
            }

        var candidates = new List<Candidate>(best.Count);
        while (best.TryDequeue(out var found, out _)) candidates.Add(found);
        // Dequeuing yields the worst hit first, so reversing gives best first.
        candidates.Reverse();
        return [.. candidates.Select(candidate => Hit(candidate, q, words))];
    }

    /// <summary>
    /// A higher score wins. On equal scores the row earlier by sort key counts as greater.
    /// </summary>
    int Compare(Candidate a, Candidate b) => a.Score != b.Score
        ? a.Score.CompareTo(b.Score)
        : _rank[b.Entry].CompareTo(_rank[a.Entry]);

    static void Offer(PriorityQueue<Candidate, Candidate> best, IComparer<Candidate> worse, Candidate candidate, int limit) {
        if (best.Count < limit) best.Enqueue(candidate, candidate);
        else if (worse.Compare(candidate, best.Peek()) > 0) best.EnqueueDequeue(candidate, candidate);
    }

    /// <summary>The callback's value clamped to the allowed steps; an absent
    /// callback is no boost at all.</summary>
    static int Boost(Entry entry, Func<T, int>? boost) =>
        boost is null ? 0 : Math.Clamp(boost(entry.Item), 0, MaxBoost) * BoostStep;

    /// <summary>Folds the query and joins its words with single spaces.</summary>
    static string Normalize(string query) =>
        string.Join(' ', TextFolding.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>The best scoring sense of a row; stops early on an exact
    /// match.</summary>
    static bool BestMatch(Entry entry, string q, string[] words, ulong mask, out Candidate best) {
        // A default candidate scores 0, so any positive score replaces it, and the earlier sense
        // wins ties.
        best = default;
        for (var index = 0; index < entry.Names.Length; index++) {
            var name = entry.Names[index];
            // Every letter class of the query must occur in the name, and a single character must
            // also open a word.
            if ((mask & ~name.Mask) != 0 || (q.Length == 1 && (mask & name.StartMask) == 0)) continue;
            var score = Score(name, q, words, out var at, out var kind);
            if (score <= best.Score) continue;

            best = new Candidate(0, index, score, at, kind);
            // Exact is the highest kind, so later senses cannot beat it.
            if (kind == Exact) break;
        }
        return best.Score > 0;
    }

    static int Score(Name name, string q, string[] words, out int at, out int kind) {
        var text = name.Folded;

        at = q.Length == 1 ? text.IndexOf(q[0]) : text.IndexOf(q, StringComparison.Ordinal);
        if (at == 0) {
            return kind = text.Length == q.Length ? Exact : Start;
        }
        if (at > 0) {
            foreach (var start in name.WordStarts) {
                if (start >= at && text.AsSpan(start).StartsWith(q, StringComparison.Ordinal)) {
                    at = start;
                    kind = WordStart;
                    // The penalty is a quarter of the position, capped at 10, so a word start at
                    // 12 scores 797.
                    return kind - Math.Min(start, 40) / 4;
                }
            }
            kind = Anywhere;
            return kind - Math.Min(at, 40) / 4;
        }

        // Reached only when the whole query is not a substring. Each query word needs its own word
        // start, taken first come first served among the first 64.
        if (words.Length > 1 && EveryWordStarted(name, words)) {
            kind = EveryWord;
            return kind;
        }

        if (q.Length == 1) {
            kind = WordStart;
            for (var index = 0; index < name.WordStarts.Length; index++) {
                if (text[name.WordStarts[index]] == q[0]) {
                    at = name.WordStarts[index];
                    break;
                }
            }
            return at < 0 ? 0 : kind - Math.Min(at, 40) / 4;
        }

        var gaps = SubsequenceGaps(text, q);
        kind = Subsequence;
        // For example, "pls" in "playlist" takes positions 0, 1 and 6, so 6 - 0 + 1 - 3 = 4 gaps
        // and a score of 496. Capping gaps at 90 keeps every subsequence at 410 or more.
        return gaps < 0 ? 0 : kind - Math.Min(gaps, 90);
    }

    static bool EveryWordStarted(Name name, string[] words) {
        ulong taken = 0;
        foreach (var word in words) {
            var matched = false;
            for (var index = 0; index < name.WordStarts.Length && index < 64; index++) {
                var start = name.WordStarts[index];
                if ((taken & (1UL << index)) != 0 || !name.Folded.AsSpan(start).StartsWith(word, StringComparison.Ordinal)) continue;
                taken |= 1UL << index;
                matched = true;
                break;
            }
            if (!matched) return false;
        }
        return true;
    }

    /// <summary>Characters skipped between the first and last matched query
    /// letters, -1 when the letters do not appear in order at all. Each letter
    /// takes its first occurrence after the previous one.</summary>
    static int SubsequenceGaps(string text, string q) {
        var first = -1;
        var last = -1;
        var letters = 0;
        var from = 0;
        for (var at = 0; at < q.Length; at++) {
            var source = q[at];
            if (source == ' ') continue;
            while (from < text.Length && text[from] != source) from++;
            if (from == text.Length) return -1;
            first = first < 0 ? from : first;
            last = from;
            letters++;
            from++;
        }
        return last - first + 1 - letters;
    }

    static bool TypoMatch(Entry entry, string[] words, ulong mask, out Candidate found) {
        for (var index = 0; index < entry.Names.Length; index++) {
            var name = entry.Names[index];
            // The typo may bring in one letter class the name lacks, but no more.
            if (BitOperations.PopCount(mask & ~name.Mask) > 1 || TypoWords(name, words) is null) continue;
            // At stays 0 because Hit recomputes the spans through TypoWords.
            found = new Candidate(0, index, Typo, 0, Typo);
            return true;
        }
        found = default;
        return false;
    }

    /// <summary>Matches every query word to the prefix of a word in the name,
    /// where exactly one query word of four or more letters is one edit away
    /// from its match. Returns the matched spans, or null when that fails.</summary>
    static (int Start, int Length)[]? TypoWords(Name name, string[] words) {
        var found = new (int Start, int Length)[words.Length];
        var mistakes = 0;
        for (var word = 0; word < words.Length; word++) {
            var source = words[word];
            var exact = false;
            foreach (var start in name.WordStarts) {
                var candidate = name.Folded.AsSpan(start, Name.WordLength(name.Folded, start));
                if (candidate.StartsWith(source, StringComparison.Ordinal)) {
                    found[word] = (start, source.Length);
                    exact = true;
                    break;
                }
            }
            if (!exact && source.Length >= 4 && mistakes == 0) foreach (var start in name.WordStarts) {
                var candidate = name.Folded.AsSpan(start, Name.WordLength(name.Folded, start));
                // This tries prefixes from one shorter to one longer than the query word, so
                // "mixx" reaches "mix" inside "mixes".
                for (var length = source.Length - 1; length <= source.Length + 1 && !exact; length++) {
                    if (length > candidate.Length || !WithinOneEdit(source.AsSpan(), candidate[..length])) continue;
                    found[word] = (start, length);
                    exact = true;
                }
                if (!exact) continue;
                mistakes++;
                break;
            }
            if (!exact) return null;
        }
        // Exactly one edit is required, so a row whose words all match exactly is not a typo hit.
        return mistakes == 1 ? found : null;
    }

    static bool WithinOneEdit(ReadOnlySpan<char> a, ReadOnlySpan<char> b) {
        // This accepts one substitution, one swap of adjacent characters, or one inserted or
        // dropped character. Everything before the first mismatch is shared.
        if (Math.Abs(a.Length - b.Length) > 1) return false;
        var prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix]) prefix++;
        if (a.Length == b.Length) {
            if (prefix == a.Length) return true;
            if (a[(prefix + 1)..].SequenceEqual(b[(prefix + 1)..])) return true;
            return prefix + 1 < a.Length && a[prefix] == b[prefix + 1] && a[prefix + 1] == b[prefix]
                && a[(prefix + 2)..].SequenceEqual(b[(prefix + 2)..]);
        }
        // The longer side skips its character at the first mismatch, and the rest must agree.
        return a.Length > b.Length ? a[(prefix + 1)..].SequenceEqual(b[prefix..]) : a[prefix..].SequenceEqual(b[(prefix + 1)..]);
    }

    PaletteHit<T> Hit(Candidate candidate, string q, string[] words) {
        var entry = _entries[candidate.Entry];

        // Only a match on the first name is highlighted.
        if (candidate.NameIndex != 0) return new PaletteHit<T>(entry.Item, [], candidate.Score);

        var name = entry.Names[0];
        var matched = new List<int>();
        switch (candidate.Kind) {
            case Exact or Start or WordStart or Anywhere:
                for (var at = 0; at < q.Length; at++)
                    if (q[at] != ' ') matched.Add(candidate.At + at);
                break;
            case EveryWord:
                ulong used = 0;
                foreach (var word in words) {
                    for (var index = 0; index < name.WordStarts.Length && index < 64; index++) {
                        var start = name.WordStarts[index];
                        if ((used & (1UL << index)) != 0 || !name.Folded.AsSpan(start).StartsWith(word, StringComparison.Ordinal)) continue;
                        used |= 1UL << index;
                        matched.AddRange(Enumerable.Range(start, word.Length));
                        break;
                    }
                }
                break;
            case Subsequence:
                var from = 0;
                foreach (var source in q) {
                    if (source == ' ') continue;
                    while (name.Folded[from] != source) from++;
                    matched.Add(from++);
                }
                break;
            default:
                foreach (var span in TypoWords(name, words) ?? []) matched.AddRange(Enumerable.Range(span.Start, span.Length));
                break;
        }
        // Distinct drops repeats when several folded characters share one source character.
        var positions = matched.Select(i => name.Origins[i]).Distinct().Order();
        return new PaletteHit<T>(entry.Item, positions.ToArray(), candidate.Score);
    }

    /// <summary>
    /// Bits 0 to 25 are a to z and 26 to 35 are the digits. Spaces set none, and every other
    /// character shares bit 63, so the mask can only rule candidates out.
    /// </summary>
    static ulong LettersOf(string folded) {
        ulong mask = 0;
        foreach (var value in folded)
            mask |= value is >= 'a' and <= 'z' ? 1UL << (value - 'a')
                : value is >= '0' and <= '9' ? 1UL << (26 + value - '0')
                : value == ' ' ? 0 : 1UL << 63;
        return mask;
    }
}
