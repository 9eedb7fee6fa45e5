using AlteTor.Api.GameData;
using AlteTor.Localization;

namespace AlteTor.App.GameData;

/// <summary>What a word in the catalog points at.</summary>
public enum CatalogEntryKind
{
    Item,
    Recipe,
    Building
}

/// <summary>One hit; the id navigates through <see cref="CatalogIndex"/>.</summary>
public sealed record CatalogEntry(CatalogEntryKind Kind, string Id);

/// <summary>The hits of a query, each group keeping the catalog's order.</summary>
public sealed record CatalogHits(
    IReadOnlyList<CatalogItem> Items,
    IReadOnlyList<CatalogRecipe> Recipes,
    IReadOnlyList<CatalogBuilding> Buildings)
{
    public static CatalogHits None { get; } = new(
        Array.Empty<CatalogItem>(), Array.Empty<CatalogRecipe>(), Array.Empty<CatalogBuilding>());

    public bool Empty => Items.Count == 0 && Recipes.Count == 0 && Buildings.Count == 0;
}

public static class CatalogSearch
{
    /// <summary>
    /// Every word of the query must begin a word (accent-folded) of the names
    /// or the code; a recipe also matches through what it consumes or yields.
    /// </summary>
    public static CatalogHits Find(CatalogIndex index, string query)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(query);

        var words = Words(query);
        // With no words, All would match everything, so an empty or punctuation-only query returns
        // nothing.
        if (words.Count == 0) return CatalogHits.None;

        var items = index.Items.Where(item => Matches(words, item.Name, item.Id)).ToList();
        // Recipes match through this query's item hits, so the items must be found first.
        var found = new HashSet<string>(items.Select(item => item.Id), StringComparer.Ordinal);
        var recipes = index.Recipes.Where(recipe =>
            Matches(words, recipe.Name, recipe.Id)
            || recipe.Outputs.Any(amount => found.Contains(amount.Item))
            || recipe.Inputs.Any(amount => found.Contains(amount.Item))).ToList();
        // Buildings match by name only. Their ids are not searched.
        var buildings = index.Buildings.Where(building => Matches(words, building.Name, null)).ToList();
        return new(items, recipes, buildings);
    }

    private static bool Matches(IReadOnlyList<string> words, LocalizedName name, string? code)
    {
        // A null code interpolates as nothing and adds no word.
        var names = Words($"{name.En} {name.PtBr} {code}");
        // Prefix match after folding both sides: "or" matches "ore", but "re" does not.
        return words.All(word => names.Any(part => part.StartsWith(word, StringComparison.Ordinal)));
    }

    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var folded = TextFolding.Fold(text);
        var start = -1;
        // The loop runs one past the end so that a word closing the text is still added.
        for (var i = 0; i <= folded.Length; i++)
        {
            var inside = i < folded.Length && char.IsLetterOrDigit(folded[i]);
            if (inside && start < 0) start = i;
            else if (!inside && start >= 0)
            {
                words.Add(folded[start..i]);
                start = -1;
            }
        }
        return words;
    }
}
