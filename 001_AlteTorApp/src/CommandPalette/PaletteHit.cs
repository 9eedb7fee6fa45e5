using System.Collections.Generic;

namespace AlteTor.App.CommandPalette;

/// <summary>An item a palette query surfaced, with the positions it matched and its score.</summary>
/// <param name="Highlights">The indices of the matched characters — the row renderer
/// paints exactly these under the query.</param>
public sealed record PaletteHit<T>(T Item, IReadOnlyList<int> Highlights, int Score);
