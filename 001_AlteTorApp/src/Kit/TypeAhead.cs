using AlteTor.Localization;

namespace AlteTor.App.Kit;

/// <summary>
/// Jump-to-an-item by typing the first letters of its name: typing without a long pause accumulates into one prefix, a
/// keystroke after a longer pause is taken as the start of a new prefix.
/// </summary>
public sealed class TypeAhead(TimeProvider time)
{
    /// <summary>How long a pause stands between two groups of typing.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private string _word = "";
    /// <summary>
    /// MinValue makes the first keystroke start a new prefix.
    /// </summary>
    private DateTimeOffset _last = DateTimeOffset.MinValue;

    /// <summary>A typed character's entry; a repeat of the same first letter cycles on from after the current entry, like
    /// pressing the letter again in Explorer; null while nothing fits.</summary>
    public int? Find(char typed, IReadOnlyList<string> labels, int? current)
    {
        ArgumentNullException.ThrowIfNull(labels);
        var now = _time.GetUtcNow();
        var folded = TextFolding.Fold(typed.ToString());
        // Characters that fold to nothing, whitespace and control keys leave the prefix untouched.
        if (folded.Length == 0 || char.IsWhiteSpace(typed) || char.IsControl(typed))
        {
            return null;
        }
        // A pause of exactly one second still adds to the prefix.
        _word = now - _last > Pause ? folded : _word + folded;
        _last = now;
        // A prefix made of one repeated letter, such as "cc", cycles instead of matching. With
        // Cat, Cow, Dog and current 0, it lands on Cow.
        var repeated = _word.Trim(_word[0]).Length == 0;
        var needle = repeated ? folded : _word;
        // A growing prefix starts at the current entry, so that entry stays selected while it
        // still matches. The search wraps around the end.
        var start = repeated ? (current ?? -1) + 1 : current ?? 0;
        for (var offset = 0; offset < labels.Count; offset++)
        {
            var at = (start + offset) % labels.Count;
            if (TextFolding.Fold(labels[at]).StartsWith(needle, StringComparison.Ordinal))
            {
                return at;
            }
        }
        return null;
    }
}
