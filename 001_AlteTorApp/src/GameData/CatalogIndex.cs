/*
 * Parses a JSON game-data catalog into items, recipes and buildings, then builds lookups over
 * them. Parse reads three nested arrays and turns each object entry into a record, defaulting
 * missing fields to empty strings, zero or false. It hands the lists to the private constructor.
 * The constructor keeps the lists in catalog order and maps each id to its first entry. It also
 * files every recipe under the items it yields, the items it consumes and the building that runs
 * it. Nothing changes after construction, so every query is a plain dictionary read.
 */
using System.Text.Json;
using AlteTor.Api.GameData;

namespace AlteTor.App.GameData;

public sealed class CatalogIndex
{
    /// <summary>
    /// Kept in catalog order with duplicate ids included; the id lookups below keep only the first
    /// entry per id.
    /// </summary>
    public IReadOnlyList<CatalogItem> Items { get; }
    public IReadOnlyList<CatalogRecipe> Recipes { get; }
    public IReadOnlyList<CatalogBuilding> Buildings { get; }

    private readonly Dictionary<string, CatalogItem> _items;
    private readonly Dictionary<string, CatalogRecipe> _recipes;
    private readonly Dictionary<string, CatalogBuilding> _buildings;
    /// <summary>
    /// Keyed by item id and filled only in the constructor; a recipe appears under a key once, even
    /// if that item repeats in its amounts.
    /// </summary>
    private readonly Dictionary<string, List<CatalogRecipe>> _madeBy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<CatalogRecipe>> _usedBy = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the recipe's building string, so recipes without a building all land under the
    /// empty key.
    /// </summary>
    private readonly Dictionary<string, List<CatalogRecipe>> _runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared empty result for keys with no recipes, so the lookups never return null.
    /// </summary>
    private static readonly IReadOnlyList<CatalogRecipe> NoRecipes = Array.Empty<CatalogRecipe>();

    private CatalogIndex(
        IReadOnlyList<CatalogItem> items,
        IReadOnlyList<CatalogRecipe> recipes,
        IReadOnlyList<CatalogBuilding> buildings)
    {
        Items = items;
        Recipes = recipes;
        Buildings = buildings;
        _items = Unique(items, item => item.Id);
        _recipes = Unique(recipes, recipe => recipe.Id);
        _buildings = Unique(buildings, building => building.Id);

        foreach (var recipe in recipes)
        {
            // Distinct stops a recipe that lists the same output twice from being added to that
            // item's list twice.
            foreach (var output in recipe.Outputs.Select(amount => amount.Item).Distinct())
                Add(_madeBy, output, recipe);
            foreach (var input in recipe.Inputs.Select(amount => amount.Item).Distinct())
                Add(_usedBy, input, recipe);
            Add(_runs, recipe.Building, recipe);
        }
    }

    /// <summary>
    /// Returns null for an unknown id; ids compare ordinally, so case matters.
    /// </summary>
    public CatalogItem? Item(string id) => _items.GetValueOrDefault(id);

    public CatalogRecipe? Recipe(string id) => _recipes.GetValueOrDefault(id);

    public CatalogBuilding? Building(string id) => _buildings.GetValueOrDefault(id);

    public IReadOnlyList<CatalogRecipe> MadeBy(string item) =>
        _madeBy.TryGetValue(item, out var found) ? found : NoRecipes;

    public IReadOnlyList<CatalogRecipe> UsedBy(string item) =>
        _usedBy.TryGetValue(item, out var found) ? found : NoRecipes;

    public IReadOnlyList<CatalogRecipe> RunBy(string building) =>
        _runs.TryGetValue(building, out var found) ? found : NoRecipes;

    /// <summary>
    /// A JsonException or InvalidOperationException while reading becomes a FormatException, while
    /// the FormatException thrown by List for a missing section passes through unchanged.
    /// </summary>
    public static CatalogIndex Parse(string catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        try
        {
            using var document = JsonDocument.Parse(catalog);
            var root = document.RootElement;
            // Each section sits one level deep, so items come from root.items.items; the
            // collection expressions build the lists before the document is disposed.
            IReadOnlyList<CatalogItem> items = [.. List(root, "items", "items").Select(ItemOf)];
            IReadOnlyList<CatalogRecipe> recipes = [.. List(root, "recipes", "recipes").Select(RecipeOf)];
            IReadOnlyList<CatalogBuilding> buildings = [.. List(root, "buildings", "buildings").Select(BuildingOf)];
            return new CatalogIndex(items, recipes, buildings);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new FormatException("Not a game-data catalog.", exception);
        }
    }

    /// <summary>
    /// Throws unless the path ends in an array inside an object; entries that are not objects or
    /// lack a non-empty string id are skipped.
    /// </summary>
    private static IEnumerable<JsonElement> List(JsonElement root, string file, string list)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(file, out var document)
            || document.ValueKind != JsonValueKind.Object
            || !document.TryGetProperty(list, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"The catalog has no {file}.{list}.");
        }
        return array.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object && Text(entry, "id").Length > 0);
    }

    /// <summary>
    /// The fifth argument is true whenever unit is anything but exactly "unit", including when it
    /// is missing; final counts only a JSON true.
    /// </summary>
    private static CatalogItem ItemOf(JsonElement item) => new(
        Text(item, "id"),
        NameOf(item),
        Text(item, "kind"),
        Text(item, "storage"),
        Text(item, "unit") != "unit",
        Number(item, "massT"),
        Number(item, "volumeM3"),
        item.TryGetProperty("final", out var final) && final.ValueKind == JsonValueKind.True);

    private static CatalogRecipe RecipeOf(JsonElement recipe)
    {
        var id = Text(recipe, "id");
        var name = NameOf(recipe);
        var building = Text(recipe, "building");
        // Only the mode "batch" carries a duration, which is 0 when durationH is absent; any other
        // or missing mode gives null.
        var duration = Text(recipe, "mode") == "batch" ? Number(recipe, "durationH") : (double?)null;
        return new(
            id, name, building, duration,
            Amounts(recipe, "inputs"), Amounts(recipe, "outputs"),
            Number(recipe, "energyMWh"));
    }

    private static CatalogBuilding BuildingOf(JsonElement building)
    {
        // A missing workers object becomes a default element, which Number reads as 0; the int
        // casts truncate, so 2.9 slots gives 2.
        var workers = building.TryGetProperty("workers", out var node) ? node : default;
        return new(
            Text(building, "id"),
            NameOf(building),
            Text(building, "kind"),
            (int)Number(building, "slots"),
            (int)Number(workers, "op"),
            (int)Number(workers, "tec"),
            Number(building, "basePowerMW"),
            building.TryGetProperty("premium", out var premium) && premium.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// A missing or non-array list gives an empty list; entries without a string item are dropped,
    /// and a missing qty becomes 0.
    /// </summary>
    private static List<CatalogAmount> Amounts(JsonElement recipe, string name)
    {
        if (!recipe.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array)
            return [];
        return array.EnumerateArray()
            .Where(entry => entry.ValueKind == JsonValueKind.Object)
            .Select(entry => new CatalogAmount(Text(entry, "item"), Number(entry, "qty")))
            .Where(amount => amount.Item.Length > 0)
            .ToList();
    }

    private static LocalizedName NameOf(JsonElement entry)
    {
        var names = entry.TryGetProperty("name", out var node) ? node : default;
        var id = Text(entry, "id");
        var en = Text(names, "en");
        var ptBr = Text(names, "ptBR");
        // Falls back to the id for both languages only when both names are empty; en "Iron" with
        // no ptBR gives ("Iron", "").
        return en.Length == 0 && ptBr.Length == 0 ? new LocalizedName(id, id) : new LocalizedName(en, ptBr);
    }

    /// <summary>
    /// Yields "" for a non-object element, a missing property or a non-string value, so callers
    /// never get null.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    private static double Number(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : 0;

    /// <summary>
    /// TryAdd keeps the first entry for a repeated id and ignores later ones.
    /// </summary>
    private static Dictionary<string, T> Unique<T>(IEnumerable<T> entries, Func<T, string> id)
    {
        var map = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var entry in entries) map.TryAdd(id(entry), entry);
        return map;
    }

    private static void Add(Dictionary<string, List<CatalogRecipe>> map, string key, CatalogRecipe recipe)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        list.Add(recipe);
    }
}
