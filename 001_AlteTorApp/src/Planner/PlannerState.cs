using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.Api.Planner;
using AlteTor.App.GameData;
using AlteTor.Core;
using AlteTor.Localization;

namespace AlteTor.App.Planner;

/// <summary>
/// The production planner's screen state: pick an item, the rate you want, and its full chain down to
/// raw materials. It holds the load, the form, the inventory routes, the result or the refusal, and
/// one error.
/// </summary>
public sealed record PlannerState(
    PlannerLoad Load,
    PlannerForm? Form,
    IReadOnlyDictionary<string, string> Routes,
    ProductionPlan? Plan,
    PlanRefusal? Refusal,
    AppError? Error)
{
    /// <summary>The planner until someone opens it.</summary>
    public static PlannerState Idle { get; } = new(PlannerLoad.Idle, null, new Dictionary<string, string>(), null, null, null);

    /// <summary>The request the current form says, or <c>null</c> when there is no form.</summary>
    public PlanRequest? Request => Form?.Request(Routes);
}

/// <summary>
/// What the user last typed into the planner: the item, the rate, and the environment. The item is
/// a picked item's id, or the text the user typed otherwise.
/// </summary>
public sealed record PlannerForm(string Item, double Qty, PlanPeriod Per, PlanEnvironment? Environment)
{
    /// <summary>At most this many catalog guesses offered under the item field.</summary>
    public const int MaxSuggestions = 8;

    /// <summary>
    /// Starts with no item, at 10 per minute, with no environment.
    /// </summary>
    public static PlannerForm Default { get; } = new("", 10, PlanPeriod.Minute, null);

    /// <summary>Whether <paramref name="other"/> asks for the same production tree — the same item in the
    /// same environment — at any rate.</summary>
    public bool SameTreeAs(PlannerForm? other) =>
        other is not null && other.Item == Item && other.Environment == Environment;

    /// <summary>The request this form says, against the inventory slots the planner's upstream named.</summary>
    public PlanRequest Request(IReadOnlyDictionary<string, string> routes)
    {
        ArgumentNullException.ThrowIfNull(routes);
        return new(Item, Qty, Per, Environment, routes);
    }

    /// <summary>The item the form names: the picked id as is, or the text searched — an exact id or name
    /// wins, then a text the catalog search matches to a single item, and anything else is handed over
    /// verbatim.</summary>
    public static string ItemOf(CatalogIndex? index, string typed, string? picked)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // A picked id is returned untrimmed and is not checked against the catalog.
        if (picked is { Length: > 0 })
        {
            return picked;
        }
        string trimmed = typed.Trim();
        // Without a catalog, or with only whitespace typed, the trimmed text is all there is.
        if (index is null || trimmed.Length == 0)
        {
            return trimmed;
        }
        string folded = TextFolding.Fold(trimmed);
        // Ids match regardless of case, and names match after folding in either language. The
        // first match in catalog order wins, and its id comes back in the catalog's casing.
        CatalogItem? exact = index.Items.FirstOrDefault(item =>
            string.Equals(item.Id, trimmed, StringComparison.OrdinalIgnoreCase)
            || TextFolding.Fold(item.Name.En) == folded
            || TextFolding.Fold(item.Name.PtBr) == folded);
        if (exact is not null)
        {
            return exact.Id;
        }
        IReadOnlyList<CatalogItem> guesses = CatalogSearch.Find(index, trimmed).Items;
        // No guess or several guesses are ambiguous, so the trimmed text is passed on as typed.
        return guesses.Count == 1 ? guesses[0].Id : trimmed;
    }

    /// <summary>The guesses offered under the item field: at most <see cref="MaxSuggestions"/>, in the
    /// catalog search's order.</summary>
    public static IReadOnlyList<CatalogItem> Suggestions(CatalogIndex index, string typed)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(typed);
        List<CatalogItem> suggestions = new();
        // Unlike ItemOf, the typed text is searched as is, without trimming.
        suggestions.AddRange(CatalogSearch.Find(index, typed).Items.Take(MaxSuggestions));
        return suggestions;
    }
}
