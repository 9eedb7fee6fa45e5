// A stand-in for the game's backend: the production planner, solved over the current bundle's recipes —
// the recipe tree for an item at a rate, with the copies, workers, power and raw goods it asks for.
using System.Text.Json;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static void MapPlanner(WebApplication app, GameState state) =>
        app.MapPost("/v1/gamedata/plan", (PlanProductionRequestDto body) =>
        {
            lock (state.Gate)
            {
                var catalog = new Catalog(state.GameDataBundles[state.CurrentGameData.Hash]);
                if (catalog.Item(body.Item) is null)
                    return Json(new { error = "itemNotFound", message = $"No item '{body.Item}'." }, 404);
                if (!double.IsFinite(body.Qty) || body.Qty <= 0)
                    return Json(new { error = "invalidQuantity", message = "A rate above zero." }, 400);

                var perHour = body.Per == PlannerPeriod.Minute ? 60.0 : 1.0;
                var totals = new PlanTotalsDto();
                var bottlenecks = new List<PlanBottleneckDto>();
                var root = catalog.Node(body.Item, body.Qty * perHour, perHour, body.Routes ?? new Dictionary<string, string>(), [], totals, bottlenecks);
                totals.Cost.Op = totals.Workers.Op;
                totals.Cost.Tec = totals.Workers.Tec;
                return Json(new ProductionPlanDto
                {
                    DataVersion = state.CurrentGameData.Hash,
                    Item = body.Item,
                    Rate = new PlanRateDto { Qty = body.Qty, Per = body.Per },
                    Environment = body.Environment,
                    Root = root,
                    Totals = totals,
                    Bottlenecks = bottlenecks,
                    Money = new PlanMoneyDto { Reason = PlanMoneyReason.NoMarkets },
                });
            }
        });

    /// <summary>The catalog document read for planning.</summary>
    private sealed class Catalog(JsonElement document)
    {
        public JsonElement? Item(string id) => Find("items", id);

        /// <summary>
        /// One node of the tree at a rate per hour: the chosen recipe (the route picked for the item, else its
        /// first), the copies of its building that rate needs, and its inputs below it. An item with no recipe
        /// is a source when raw and a stop otherwise; an item already on the path is a cycle.
        /// </summary>
        public PlanNodeDto Node(
            string item, double ratePerHour, double perHour, IReadOnlyDictionary<string, string> routes, HashSet<string> path,
            PlanTotalsDto totals, List<PlanBottleneckDto> bottlenecks)
        {
            var entry = Item(item)!.Value;
            var recipes = List("recipes").Where(recipe => Amounts(recipe, "outputs").Any(output => output.Item == item)).ToList();
            var node = new PlanNodeDto
            {
                Item = item,
                Name = Name(entry),
                Unit = Text(entry, "unit") == "unit" ? PlanUnit.Item : PlanUnit.Tonnes,
                Quantity = ratePerHour / perHour,
                Routes = [.. recipes.Select(recipe => Text(recipe, "id"))],
            };
            if (path.Contains(item))
            {
                node.Leaf = PlanLeaf.Cycle;
                return node;
            }
            if (recipes.Count == 0)
            {
                node.Leaf = Text(entry, "kind") == "raw" ? PlanLeaf.Source : PlanLeaf.NoRecipe;
                if (node.Leaf == PlanLeaf.Source)
                    totals.Cost.Raw[item] = (totals.Cost.Raw.TryGetValue(item, out var sum) ? sum : 0) + node.Quantity;
                else
                    bottlenecks.Add(new PlanBottleneckDto { Kind = PlanBottleneckKind.NoRecipe, Item = item });
                return node;
            }

            var recipe = recipes.FirstOrDefault(one => routes.TryGetValue(item, out var chosen) && Text(one, "id") == chosen, recipes[0]);
            var building = Find("buildings", Text(recipe, "building"));
            var runHours = Text(recipe, "mode") == "batch" ? Number(recipe, "durationH") : 1;
            var runsPerHour = ratePerHour / Amounts(recipe, "outputs").First(output => output.Item == item).Quantity;
            node.Recipe = Text(recipe, "id");
            node.Building = Text(recipe, "building");
            node.Copies = (int)Math.Ceiling(runsPerHour * runHours - 1e-9);
            var workers = building is { } found && found.TryGetProperty("workers", out var crew) ? crew : default;
            node.Workers = new PlanWorkersDto { Op = node.Copies * Number(workers, "op"), Tec = node.Copies * Number(workers, "tec") };
            node.PowerMW = node.Copies * (building is { } powered ? Number(powered, "basePowerMW") : 0);
            node.EnergyMWh = runsPerHour * Number(recipe, "energyMWh");
            node.ByProducts = [.. Amounts(recipe, "outputs").Where(output => output.Item != item)
                .Select(output => new PlanAmountDto { Item = output.Item, Quantity = runsPerHour * output.Quantity / perHour })];

            totals.Workers.Op += node.Workers.Op;
            totals.Workers.Tec += node.Workers.Tec;
            totals.PowerMW += node.PowerMW;
            totals.Cost.Mwh += node.EnergyMWh;
            if (totals.Buildings.FirstOrDefault(copies => copies.Building == node.Building) is { } counted) counted.Copies += node.Copies;
            else totals.Buildings.Add(new PlanBuildingCopiesDto { Building = node.Building, Copies = node.Copies });

            path.Add(item);
            node.Inputs = [.. Amounts(recipe, "inputs")
                .Select(input => Node(input.Item, runsPerHour * input.Quantity, perHour, routes, path, totals, bottlenecks))];
            path.Remove(item);
            return node;
        }

        private IEnumerable<JsonElement> List(string file) => document.GetProperty(file).GetProperty(file).EnumerateArray();

        private JsonElement? Find(string file, string id) =>
            List(file).Where(entry => Text(entry, "id") == id).Select(entry => (JsonElement?)entry).FirstOrDefault();

        private static IEnumerable<(string Item, double Quantity)> Amounts(JsonElement recipe, string list) =>
            recipe.TryGetProperty(list, out var amounts)
                ? amounts.EnumerateArray().Select(amount => (Text(amount, "item"), Number(amount, "qty")))
                : [];

        private static LocalizedTextDto Name(JsonElement entry) =>
            entry.TryGetProperty("name", out var name) ? new() { En = Text(name, "en"), PtBR = Text(name, "ptBR") } : new();

        private static string Text(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : "";

        private static double Number(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                ? value.GetDouble() : 0;
    }
}
