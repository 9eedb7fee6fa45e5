using AlteTor.Api.Planner;
using AlteTor.Core;
using AlteTor.Localization;

namespace AlteTor.App.Planner;

/// <summary>The Planner's catalogue on its way to a person's eyes, in one place — the chain is sold
/// as numbers, locale keys and enum names; every line the tab shows passes through here.</summary>
public static class PlanTexts
{
    /// <summary>What size of chain this is, in the measure of its good and the period it was
    /// asked for.</summary>
    public static Msg Heading(ProductionPlan plan, string locale)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var good = plan.Root.Name.In(locale);
        // Any period other than Hour reads as per day.
        return (plan.Root.Tonnes, plan.Per) switch
        {
            (true, PlanPeriod.Hour) => L.Planner.Heading.TonnesHour(plan.Qty, good),
            (true, _) => L.Planner.Heading.TonnesDay(plan.Qty, good),
            (false, PlanPeriod.Hour) => L.Planner.Heading.UnitsHour(plan.Qty, good),
            (false, _) => L.Planner.Heading.UnitsDay(plan.Qty, good),
        };
    }

    /// <summary>A node's amount in the measure it counts in: tonnes for bulk goods, units for the
    /// rest.</summary>
    public static Msg Amount(PlanNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.Tonnes
            ? L.Planner.Amount.Tonnes(node.Quantity)
            : L.Planner.Amount.Units(node.Quantity);
    }

    /// <summary>An amount of an item named anywhere in the plan, in the measure the chain counts it
    /// in — the catalogue's where the chain does not hold it.</summary>
    public static Msg AmountOf(
        ProductionPlan plan, GameData.CatalogIndex index, PlanAmount amount, string locale)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(amount);
        var item = ItemName(plan, index, amount.Item, locale);
        // The search comes back null for an item that is not in the tree, for example one a node
        // stopped short of.
        var node = Find(plan.Root, amount.Item);
        // The chain's own measure first, the catalogue's next; an item neither knows counts in tonnes.
        var tonnes = node?.Tonnes ?? index?.Item(amount.Item)?.Tonnes ?? true;
        return tonnes
            ? L.Catalog.AmountTonnes(amount.Quantity, item)
            : L.Catalog.AmountUnits(amount.Quantity, item);
    }

    /// <summary>Why the game gave nobody a recipe at all — the part of the tree worth understanding
    /// apart from the ones worth buying.</summary>
    public static Msg? Leaf(PlanLeaf? leaf) => leaf switch
    {
        PlanLeaf.Source => L.Planner.Tree.Source,
        PlanLeaf.NoRecipe => L.Planner.Tree.NoRecipe,
        PlanLeaf.Cycle => L.Planner.Tree.Cycle,
        null => null,
        _ => L.Planner.Tree.NoInputs,
    };

    /// <summary>
    /// Any environment not named here reads as Icy.
    /// </summary>
    public static Msg Environment(PlanEnvironment environment) => environment switch
    {
        PlanEnvironment.Fertile => L.Planner.Environment.Fertile,
        PlanEnvironment.Garden => L.Planner.Environment.Garden,
        PlanEnvironment.Airless => L.Planner.Environment.Airless,
        _ => L.Planner.Environment.Icy,
    };

    /// <summary>
    /// Every value except NoMarkets reads as Unknown.
    /// </summary>
    public static Msg Money(PlanMoney money) => money == PlanMoney.NoMarkets
        ? L.Planner.Money.NoMarkets
        : L.Planner.Money.Unknown;

    /// <summary>One sentence about where the chain stops, in the player's language, naming the item
    /// it stops at.</summary>
    public static string Bottleneck(
        Localizer localizer, ProductionPlan plan, GameData.CatalogIndex index, PlanBottleneck bottleneck)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(bottleneck);
        var item = ItemName(plan, index, bottleneck.Item, localizer.Locale);
        // Share is a fraction and a missing share counts as 0. Math.Round rounds halves to even,
        // so 0.374 shows as 37 and 0.125 as 12.
        var share = Math.Round((bottleneck.Share ?? 0.0) * 100);
        return localizer.Text(bottleneck.Kind switch
        {
            PlanBottleneckKind.Energy => L.Planner.Bottleneck.Energy(item, share),
            PlanBottleneckKind.Workers => L.Planner.Bottleneck.Workers(item, share),
            PlanBottleneckKind.Environment => L.Planner.Bottleneck.Environment(
                item, string.Join(", ",
                    bottleneck.Environments.Select(e => localizer.Text(Environment(e))))),
            PlanBottleneckKind.NoRecipe => L.Planner.Bottleneck.NoRecipe(item),
            _ => L.Planner.Bottleneck.Unknown(item),
        });
    }

    /// <summary>What a refusal means in the player's words rather than the server's text: a rate
    /// that is no rate, an item nobody knows, or a form that does not add up.</summary>
    public static PlanProblem Refusal(
        PlanRefusal refusal, PlanRequest sent, GameData.CatalogIndex index)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(sent);
        // The rate check comes first for every refusal except a NotFound one. A NotFound refusal always
        // lands on the Item field.
        if (refusal.Kind != PlanRefusalKind.NotFound && sent.Qty <= 0)
            return new PlanProblem(PlanField.Quantity, L.Planner.Error.Rate);
        // Without a catalogue, an unknown item cannot be told apart from a bad form, so the
        // refusal falls to Form.
        return refusal.Kind == PlanRefusalKind.NotFound || (index is not null && index.Item(sent.Item) is null)
            ? new PlanProblem(PlanField.Item, L.Planner.Error.NotFound(sent.Item))
            : new PlanProblem(PlanField.Form, L.Planner.Error.Invalid);
    }

    /// <summary>Names an item anywhere in what is on screen: the tree's own wording first (exactly
    /// what the player picked), the catalogue next (what their machines know it as), and the code
    /// last — an item a node stopped short of is never in the tree at all.</summary>
    public static string ItemName(
        ProductionPlan plan, GameData.CatalogIndex index, string code, string locale)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(code);
        return Find(plan.Root, code)?.Name.In(locale)
            ?? index?.Item(code)?.Name.In(locale)
            ?? code;
    }

    public static string RecipeName(GameData.CatalogIndex index, string id, string locale)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Without a catalogue, or with an id it does not know, the raw id is shown.
        return index?.Recipe(id)?.Name.In(locale) ?? id;
    }

    public static string BuildingName(GameData.CatalogIndex index, string id, string locale)
    {
        ArgumentNullException.ThrowIfNull(id);
        return index?.Building(id)?.Name.In(locale) ?? id;
    }

    /// <summary>
    /// This searches depth first, checking each node before its inputs, and compares items by
    /// ordinal. When an item appears in several places, the first one found is used. Recursion goes
    /// as deep as the tree does.
    /// </summary>
    private static PlanNode? Find(PlanNode node, string item)
    {
        if (node.Item == item) return node;
        foreach (var input in node.Inputs)
            if (Find(input, item) is { } hit) return hit;
        return null;
    }
}

/// <summary>Where on the form a refused request's problem is.</summary>
public enum PlanField { Item, Quantity, Form }

/// <summary>A refusal told to the player in their words: the problem, and where on the form it
/// sits.</summary>
public sealed record PlanProblem(PlanField Field, Msg Text);
