using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.GameData;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.GameData;

/// <summary>The catalog browser: a query box that searches the whole planet, and a reference sheet
/// for the row that was picked.</summary>
/// <remarks>
/// The search result is the breadth; the sheet is the depth. Both are driven by one
/// <see cref="CatalogIndex"/> the store keeps, so a link from a premium building to its
/// recipes is not a second load and cannot disagree with what is on screen.
///
/// The box is the whole client's <see cref="KitTextInput"/>, which is what makes a catalog with
/// thousands of rows navigable: by then the name is old enough that typing it is faster than
/// scrolling it. Matching, ordering and the per-group cap are in
/// <see cref="CatalogSearch"/>, where they are unit tests.
/// </remarks>
public sealed partial class CatalogBrowserView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly GameDataStore _data;
    private readonly AlteTor.Core.Reactive.Reactor _reactor;

    private readonly VBoxContainer _status;
    private readonly VBoxContainer _sheet;
    private readonly VBoxContainer _results;
    private readonly Label _footer;

    private AlteTor.Core.Reactive.Effect? _follow;

    // What _status and the sheet were last drawn from. Compared by reference: the store replaces
    // CatalogView rather than mutating it, so unchanged really means unchanged.
    private CatalogView? _shown;

    /// <summary>The link on every row that is a doorway into a recipe, by the entry it opens.</summary>
    /// <remarks>
    /// Held so a test drives the real row the user would have pressed rather than rebuilding one that
    /// agrees with it. The search query is the tab layer's to own, and it is reached the same way
    /// because <see cref="KitTextInput"/> keeps its line edit private.
    /// </remarks>
    public Dictionary<CatalogEntry, KitLink> Links { get; } = new();

    /// <summary>What the box currently reads.</summary>
    public KitTextInput Search { get; }

    /// <summary>What the sheet shows, or <c>null</c> when the column is holding the planet up instead.</summary>
    public CatalogEntry? Selected { get; private set; }

    /// <summary>The sheet's lines, top to bottom: the title, then its facts, then its rows of links.</summary>
    /// <remarks>
    /// For the same reason as <see cref="Links"/>: the truth a test reads is the truth on screen, and a
    /// second copy of it in the view is the one that would drift.
    /// </remarks>
    public IReadOnlyList<string> SheetShown
    {
        get
        {
            // The search is recursive and includes nodes without an owner, which covers every
            // label built in code here. It returns them in tree order, top to bottom.
            return [.. _sheet.FindChildren("*", "Label", true, false).OfType<Label>().Select(label => label.Text)];
        }
    }

    /// <summary>The footer as it currently reads, version and all.</summary>
    public string FooterShown => _footer.Text;

    /// <summary>Whether the notice that this is a build from before is showing.</summary>
    public bool StaleShown => _status.GetNodeOrNull("Stale") is not null;

    /// <param name="shell">The client's shell, for the <see cref="ShellContext.Localizer"/> the footer is built on.</param>
    /// <param name="data">The client's GameData traffic point, which owns the one catalog every screen draws from.</param>
    /// <param name="reactor">The shared reactor every tab runs on.</param>
    public CatalogBrowserView(ShellContext shell, GameDataStore data, AlteTor.Core.Reactive.Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Catalog";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        Search = new KitTextInput(() => L.Catalog.Search) { Name = "Search" };
        // Typing rebuilds the results only; the open sheet is left as it is.
        Search.Changed += ShowResults;
        AddChild(Search);

        _status = new VBoxContainer { Name = "Status", ThemeTypeVariation = Variations.GapSm };
        AddChild(_status);

        _sheet = new VBoxContainer { Name = "Sheet", ThemeTypeVariation = Variations.GapSm };
        AddChild(_sheet);

        AddChild(KitDivider.Horizontal());

        _results = new VBoxContainer { Name = "Results", ThemeTypeVariation = Variations.GapSm };
        AddChild(_results);

        _footer = new Label { Name = "Footer", ThemeTypeVariation = Variations.TextHint, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        KitText.Bind(_footer, FooterText);
        AddChild(_footer);

        // Rides the store's version pump both ways: follows a version that lands in a later frame, and
        // drops off one that passes while the tab is hidden so a hidden tab never keeps a thread.
        TreeEntered += () =>
        {
            // The effect exists only while the view is in the tree. Entering again creates a fresh
            // one.
            _follow = _reactor.Effect(Sync);

            // Not awaited: whatever this screen shows comes from _data.Catalog through Sync, not
            // from this task.
            _ = _data.OpenCatalogAsync();
        };

        TreeExiting += () =>
        {
            _follow?.Dispose();
            // Nulled so a second exit does not dispose the same effect twice.
            _follow = null;
        };
    }

    /// <inheritdoc/>
    public override void _Ready() => Sync();

    /// <summary>Opens one row's reference sheet and draws it.</summary>
    /// <param name="entry">The row, exactly as it was handed out by the search or the sheet it came from.</param>
    public void Select(CatalogEntry entry)
    {
        // Selecting the row already open still redraws its sheet.
        Selected = entry ?? throw new ArgumentNullException(nameof(entry));

        ShowSheet();
    }

    private string Locale => _shell.Localizer.Locale;

    /// <summary>The held catalog, or <c>null</c> when there is nothing to query yet.</summary>
    private CatalogIndex? Index => _data.Catalog.Value.Index;

    // Pulls the version out of the store and lays it out. Runs on the effect and on _Ready, so the
    // tab is right whether the data landed before or after the shell was built. Search-box contents
    // and the open sheet are untouched: they are the player's, and they must survive a version
    // landing underneath them.

    private void Sync()
    {
        var view = _data.Catalog.Value;

        // The effect and _Ready can both run Sync for the same view. The repeat returns here
        // without touching anything.
        if (ReferenceEquals(view, _shown)) return;

        // This is computed before _shown is overwritten. A view that changes only its load state,
        // error or version redraws the status and footer, but keeps the result list and sheet. On
        // the first sync _shown is null, so any non-null index counts as new.
        var refinedIndex = !ReferenceEquals(view.Index, _shown?.Index);

        _shown = view;

        Clear(_status);

        // The version lives on the view, so the footer is re-resolved each time a new view is
        // shown.
        _footer.Text = FooterText().Resolve(_shell.Localizer);

        // Stale and failed are one alert each, and both say so where the player is already looking,
        // because a catalog that is missing behind a column of planets reads as the reference being
        // wrong rather than the reference being unreachable.
        if (view.Error is not null)
        {
            // The node name "Stale" is what StaleShown looks for. An alert is only drawn when
            // Error is set; Stale then picks a warning over a danger.
            _status.AddChild(new KitAlert(view.Stale ? AlertKind.Warning : AlertKind.Error, () => view.Stale ? L.Catalog.Stale : L.Catalog.LoadFailed, (() => L.Common.Retry, () => _ = _data.OpenCatalogAsync())) { Name = view.Stale ? "Stale" : "Error" });
        }

        // _shown is still updated on this path, so when an index arrives later it differs from the
        // null held here and both lists rebuild.
        if (view.Index is null)
        {
            // Nothing to show against yet: the results and the sheet are emptied, and a spinner says so
            // while the catalog is still on its way.
            Clear(_results);
            // Selected is kept, so once an index returns, ShowSheet reopens the same row if that
            // version still has it.
            Clear(_sheet);

            if (view.Load is GameDataLoad.Loading)
            {
                _results.AddChild(new KitSpinner { Name = "Loading" });
            }

            return;
        }

        // A new version changes which rows exist, so a result list and a sheet built from the old
        // one must be rebuilt rather than left to click ids that may no longer resolve, or to show
        // numbers the rest of the client has already moved on from.
        if (refinedIndex)
        {
            ShowResults();
            ShowSheet();
        }
    }

    // The footer is the same on every screen: where the numbers in a reference sheet came from, and
    // the one fact that tells a tester a stale catalog apart from a wrong one. During the initial
    // download there is no version yet, and Catalog.Loading already says everything there is to say.

    private UiText FooterText()
    {
        var version = _data.Catalog.Value.Version;

        // No version means an empty footer.
        if (version is null) return default;

        var hash = CatalogTexts.ShortHash(version.Hash);

        // Only a bootstrap version with an activation time gets the dated bundle line. The time is
        // in Unix milliseconds, so 0 reads as the epoch.
        return version is { Source: AlteTor.Contracts.Api.GameDataSource.Bootstrap, ActivatedUt: { } activated }
            ? L.Catalog.VersionBundle(hash, DateTimeOffset.FromUnixTimeMilliseconds(activated))
            : L.Catalog.VersionBuild(hash);
    }

    // Filters the held index and lists what the query matches, grouped by kind.
    //
    // Search only on Changed, never on a timer: refiltering a few thousand rows is microseconds, and a
    // debounce here would be a setTimeout-style pattern this client has no reason to reach for.

    private void ShowResults()
    {
        Clear(_results);
        Links.Clear();

        var index = Index;
        if (index is null) return;

        // Leading and trailing spaces never affect matching.
        var query = Search.Text.Trim();

        // An empty or whitespace-only query lists the whole index unfiltered, so CatalogSearch and
        // its per-group cap are never consulted.
        var hits = query.Length == 0
            ? new CatalogHits(index.Items, index.Recipes, index.Buildings)
            : CatalogSearch.Find(index, query);

        if (hits.Empty)
        {
            // With an empty query this is reached only when the index holds no rows at all.
            var none = KitText.Make(TextStyle.Body, () => L.Catalog.NoMatch(query), true);
            none.Name = "NoMatch";

            _results.AddChild(none);

            return;
        }

        // Only items carry their id as a visible code; recipes and buildings show the name alone.
        Group("Items", () => L.Catalog.Items, hits.Items.Select(item => (new CatalogEntry(CatalogEntryKind.Item, item.Id), item.Name, (string?)item.Id)));

        Group("Recipes", () => L.Catalog.Recipes, hits.Recipes.Select(recipe => (new CatalogEntry(CatalogEntryKind.Recipe, recipe.Id), recipe.Name, (string?)null)));

        Group("Buildings", () => L.Catalog.BuildingsTitle, hits.Buildings.Select(building => (new CatalogEntry(CatalogEntryKind.Building, building.Id), building.Name, (string?)null)));
    }

    private void Group(string name, Func<Msg> title, IEnumerable<(CatalogEntry Entry, AlteTor.Api.GameData.LocalizedName Name, string? Code)> entries)
    {
        // Materialised once, so the count check and the loop share one enumeration.
        var rows = entries.ToList();

        // A kind with no hits gets no section and no heading.
        if (rows.Count == 0) return;

        var section = new VBoxContainer { Name = name, ThemeTypeVariation = Variations.GapXs };

        section.AddChild(KitText.Make(TextStyle.Label, () => title(), false));

        // Flows rather than stacks: it wraps to the column's width instead of forcing every row
        // onto its own line.
        var flow = new HFlowContainer { ThemeTypeVariation = Variations.FlowGapSm, SizeFlagsHorizontal = SizeFlags.ExpandFill };

        section.AddChild(flow);

        foreach (var (entry, entryName, code) in rows)
        {
            var link = Link(entry, entryName, code);

            // Only result rows are recorded here; links drawn on the sheet are not. A repeated
            // entry keeps the last link added.
            Links[entry] = link;

            flow.AddChild(link);
        }

        _results.AddChild(section);
    }

    // The row's name is not its identity, only what is drawn, so the locale is resolved at render
    // time and two items that share a name can never select for each other: the link's UiText is a
    // function over the entry.

    private KitLink Link(CatalogEntry entry, AlteTor.Api.GameData.LocalizedName name, string? code) =>
        new(() => code is null ? UiText.Verbatim(name.In(Locale)) : L.Catalog.WithCode(name.In(Locale), code), action: () => Select(entry))
        {
            Name = $"{entry.Kind} {entry.Id}",
        };

    // One pass per entry kind. Every row that carries an id is a link, so the player is never short
    // of a next step: the catalog is a graph.

    private void ShowSheet()
    {
        Clear(_sheet);

        var index = Index;

        // With no selection the sheet stays empty and the results carry the column.
        if (index is null || Selected is not { } selected) return;

        switch (selected.Kind)
        {
            case CatalogEntryKind.Item when index.Item(selected.Id) is { } item:
                ItemSheet(index, item);
                break;
            case CatalogEntryKind.Recipe when index.Recipe(selected.Id) is { } recipe:
                RecipeSheet(index, recipe);
                break;
            case CatalogEntryKind.Building when index.Building(selected.Id) is { } building:
                BuildingSheet(index, building);
                break;
            default:
                // The version moved and the row is not in it: the column is back to the planet.
                Selected = null;
                break;
        }
    }

    // The code is the stable name under whatever the title happens to read as, so it is never dropped:
    // a pack that renames an item is still the same item.

    private void ItemSheet(CatalogIndex index, CatalogItem item)
    {
        Title(() => L.Catalog.WithCode(item.Name.In(Locale), item.Id));

        Line(() => L.Catalog.KindLine(Code(CatalogTexts.ItemKind(item.Kind), item.Kind), Code(CatalogTexts.Storage(item.Storage), item.Storage)));

        // The Tonnes flag decides whether mass and volume are quoted per tonne or per unit.
        Line(() => item.Tonnes ? L.Catalog.PerTonne(item.MassT, item.VolumeM3) : L.Catalog.PerUnit(item.MassT, item.VolumeM3));

        if (item.Final) Line(() => L.Catalog.Final);

        RecipeLinks(() => L.Catalog.MadeBy, index.MadeBy(item.Id));
        RecipeLinks(() => L.Catalog.UsedBy, index.UsedBy(item.Id));
    }

    private void RecipeSheet(CatalogIndex index, CatalogRecipe recipe)
    {
        Title(() => UiText.Verbatim(recipe.Name.In(Locale)));

        var building = index.Building(recipe.Building);

        // A recipe whose building is not in the index shows the None line under this heading.
        LinkRow(() => L.Catalog.MadeIn, building is null
            ? System.Array.Empty<(CatalogEntry, AlteTor.Api.GameData.LocalizedName, string?)>()
            : new[] { (new CatalogEntry(CatalogEntryKind.Building, building.Id), building.Name, (string?)null) });

        // A null duration means the recipe runs continuously rather than in batches.
        Line(() => recipe.DurationH is { } hours ? L.Catalog.Batch(hours) : L.Catalog.Continuous);

        Amounts(index, () => L.Catalog.Inputs, recipe.Inputs);
        Amounts(index, () => L.Catalog.Outputs, recipe.Outputs);

        // The only number whose sign says which way it went: production is stored negative, so this
        // is the one field the client must branch on rather than store both halves of.
        if (recipe.EnergyMWh != 0) Line(() => recipe.EnergyMWh > 0 ? L.Catalog.EnergyUsed(recipe.EnergyMWh) : L.Catalog.EnergyMade(-recipe.EnergyMWh));
    }

    private void BuildingSheet(CatalogIndex index, CatalogBuilding building)
    {
        Title(() => UiText.Verbatim(building.Name.In(Locale)));

        Line(() => UiText.Verbatim(Code(CatalogTexts.BuildingKind(building.Kind), building.Kind)));
        Line(() => L.Catalog.Slots(building.Slots));
        Line(() => L.Catalog.Workers(building.Operators, building.Technicians));
        Line(() => L.Catalog.Power(building.PowerMW));

        if (building.Premium) Line(() => L.Catalog.Premium);

        RecipeLinks(() => L.Catalog.Recipes, index.RunBy(building.Id));
    }

    private void Amounts(CatalogIndex index, Func<Msg> title, IReadOnlyList<CatalogAmount> amounts)
    {
        _sheet.AddChild(KitText.Make(TextStyle.Caption, () => title(), false));

        if (amounts.Count == 0)
        {
            Line(() => L.Catalog.None);
            return;
        }

        var flow = new HFlowContainer { ThemeTypeVariation = Variations.FlowGapSm };

        foreach (var amount in amounts)
        {
            var item = index.Item(amount.Item);

            // An input or output missing from the index still gets a link, with its raw id as the
            // name. Pressing it lands in ShowSheet's default branch and clears the selection.
            var name = item?.Name ?? new AlteTor.Api.GameData.LocalizedName(amount.Item, amount.Item);

            // An item the index does not know is shown in tonnes.
            var tonnes = item?.Tonnes ?? true;

            flow.AddChild(new KitLink(
                () => tonnes
                    ? L.Catalog.AmountTonnes(amount.Qty, name.In(Locale))
                    : L.Catalog.AmountUnits(amount.Qty, name.In(Locale)),
                action: () => Select(new CatalogEntry(CatalogEntryKind.Item, amount.Item))));
        }

        _sheet.AddChild(flow);
    }

    private void RecipeLinks(Func<Msg> title, IReadOnlyList<CatalogRecipe> recipes) => LinkRow(title, recipes
        .Select(recipe => (new CatalogEntry(CatalogEntryKind.Recipe, recipe.Id), recipe.Name, (string?)null))
        .ToList());

    private void LinkRow(Func<Msg> title, IReadOnlyList<(CatalogEntry Entry, AlteTor.Api.GameData.LocalizedName Name, string? Code)> entries)
    {
        _sheet.AddChild(KitText.Make(TextStyle.Caption, () => title(), false));

        if (entries.Count == 0)
        {
            Line(() => L.Catalog.None);
            return;
        }

        var flow = new HFlowContainer { ThemeTypeVariation = Variations.FlowGapSm };

        foreach (var (entry, name, code) in entries) flow.AddChild(Link(entry, name, code));

        _sheet.AddChild(flow);
    }

    private void Title(Func<UiText> text)
    {
        var label = KitText.Make(TextStyle.Title, text, true);
        label.Name = "SheetTitle";
        _sheet.AddChild(label);
    }

    private void Line(Func<UiText> text) => _sheet.AddChild(KitText.Make(TextStyle.Body, text, true));

    /// <summary>
    /// Uses the localised label when one exists; otherwise the raw code is shown.
    /// </summary>
    private string Code(Msg? name, string code) => name is { } msg ? _shell.Localizer.Text(msg) : code;

    private static void Clear(Node box)
    {
        foreach (var child in box.GetChildren())
        {
            // The child is detached before it is queued for freeing, because QueueFree only frees
            // at the end of the frame. Without the detach, the old children would still sit beside
            // the new ones until then: StaleShown, SheetShown and GetNodeOrNull would see them,
            // and a new "Stale" or "SheetTitle" node would be renamed to avoid the clash.
            box.RemoveChild(child);
            child.QueueFree();
        }
    }
}
