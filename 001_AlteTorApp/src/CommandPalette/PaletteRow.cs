using System.Collections.Generic;
using AlteTor.Localization;

namespace AlteTor.App.CommandPalette;

/// <summary>
/// One shown row: what was found, spelled as the player reads it, with the characters the
/// query matched — so the view emphasises them instead of re-deriving the match.
/// </summary>
/// <param name="Title">The name in the player's language, fallback included.</param>
/// <param name="Highlights">String indexes of <paramref name="Title"/> the query matched; empty
/// when the match was made elsewhere (a hidden name, the help text, the path).</param>
public sealed record PaletteRow(
    PaletteEntry Entry,
    string Title,
    IReadOnlyList<int> Highlights,
    PaletteGroup Group);

/// <summary>
/// Empty and EmptyHint are set only by a search that found nothing. An empty query's suggestion
/// list carries no message, even when it has no rows.
/// </summary>
public sealed record PaletteResults(
    IReadOnlyList<PaletteRow> Rows,
    Msg? Empty = null,
    Msg? EmptyHint = null);
