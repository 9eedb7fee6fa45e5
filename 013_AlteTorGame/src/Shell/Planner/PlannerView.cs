using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlteTor.App.GameData;
using AlteTor.App.Kit;
using AlteTor.App.Planner;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Api.Planner;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Planner;

// The planner view. One production plan request: the item to make, how much, per hour or per day, and in
// what environment; then the plan that comes back — the production tree, the bottlenecks, the totals, the
// money.
//
// The item is typed and matched as it goes, because what the engine reads is a catalogue id: you type a
// name, the list under the field narrows to what it could be, you choose one, and the plan asks for that id.
public sealed partial class PlannerView : VBoxContainer
{
    // The select's value for "no environment chosen".
    private const string AnyEnvironment = "any";

    private const float FieldWidth = 220;

    private readonly ShellContext _shell;
    private readonly PlannerSession _session;
    private readonly GameDataStore _data;
    private readonly Reactor _reactor;

    // State and catalogue index last drawn — Sync redraws only when either of them has moved.
    private Effect? _follow;
    private PlannerState? _shown;
    private CatalogIndex? _shownIndex;

    private readonly HFlowContainer _suggestions;     // the matching items to choose from
    private readonly VBoxContainer _status;           // loading / refused / failed
    private readonly VBoxContainer _result;           // the plan's tree, its bottlenecks, its totals
    private readonly Label _footer;                   // the catalogue version the plan was made against

    // Every suggestion link built last time, by id — a test reads which items are on offer.
    public Dictionary<string, KitLink> Suggestions { get; } = new(StringComparer.Ordinal);

    // Every row built last time, by path; the toggle button built with it, by its row. Tests read what is
    // on the plan through here rather than reaching into the tree.
    public Dictionary<string, Control> Rows { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, KitButton> Toggles { get; } = new(StringComparer.Ordinal);

    // The route selector built for each row that gets one, by its row path. A test reads which recipes one
    // offers and which it holds, and drives it as the user would: by setting the selection.
    public Dictionary<string, KitSelect> Routes { get; } = new(StringComparer.Ordinal);

    // The item to make, free text until a suggestion is chosen; picked is the id the choice carried, and
    // Submit sends by it when there is one. Picking writes the name into the field to say as much, so
    // "picking" is what keeps the write from clearing the choice.
    public KitTextInput Item { get; }
    public KitFormField ItemField { get; }
    public KitNumberInput Quantity { get; }
    public KitFormField QuantityField { get; }
    public KitRadioGroup Period { get; }
    public KitSelect Environment { get; }
    public KitButton Submit { get; }

    private readonly KitForm _form;
    private string? _picked;
    private bool _picking;

    // The row paths the user has toggled; cleared when a plan for a different tree is sent.
    private readonly HashSet<string> _toggled = new(StringComparer.Ordinal);

    public PlannerView(ShellContext shell, PlannerSession session, GameDataStore data, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Planner";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // The fields open on the session's last request, so coming back to the view shows what was
        // last asked.
        var last = session.State.Value.Form ?? PlannerForm.Default;

        Submit = new KitButton(ButtonKind.Primary, () => L.Planner.Form.Submit) { Name = "Submit", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };

        _form = new KitForm(Submit, SendAsync);

        Item = new KitTextInput(() => L.Planner.Form.ItemSearch) { Name = "Item", Text = last.Item };
        Item.Changed += Typed;
        ItemField = _form.Add(new KitFormField(
            () => L.Planner.Form.Item,
            Item,
            value => value.Trim().Length == 0 ? L.Planner.Form.ItemRequired : null));
        AddChild(ItemField);

        _suggestions = new HFlowContainer { Name = "Suggestions", ThemeTypeVariation = Variations.FlowGapSm };
        AddChild(_suggestions);

        // Quantity, period and environment in one flowing row, their own labels over them.
        var numbers = new HFlowContainer { Name = "Rate", ThemeTypeVariation = Variations.FlowGapSm };

        Quantity = new KitNumberInput(new NumberRules { MaxFractionDigits = 3 }, last.Qty) { Name = "Quantity" };
        QuantityField = _form.Add(new KitFormField(
            () => L.Planner.Form.Quantity,
            Quantity,
            value => value.Trim().Length == 0 ? L.Planner.Form.QuantityRequired : null,
            () => L.Planner.Form.QuantityHint)
        { CustomMinimumSize = new Vector2(FieldWidth, 0) });
        numbers.AddChild(QuantityField);

        Period = new KitRadioGroup(
            new[]
            {
                new ChoiceOption("hour", () => L.Planner.Form.Hour),
                new ChoiceOption("day", () => L.Planner.Form.Day),
            },
            last.Per == PlanPeriod.Hour ? "hour" : "day")
        { Name = "Period" };
        numbers.AddChild(new KitFormField(() => L.Planner.Form.Period, Period));

        // Nothing chosen is a choice too — "Any environment" is the first option, followed by the
        // environments the planner names.
        var choices = new List<ChoiceOption> { new(AnyEnvironment, () => L.Planner.Form.AnyEnvironment) };
        choices.AddRange(Environments.Select(pair => new ChoiceOption(pair.Id, () => PlanTexts.Environment(pair.Environment))));

        // FirstOrDefault on a tuple array returns a default tuple whose Id is null when nothing
        // matches, including when the last form had no environment, so the select falls back to
        // "any".
        Environment = new KitSelect(choices, Environments.FirstOrDefault(pair => pair.Environment == last.Environment).Id ?? AnyEnvironment)
        { Name = "Environment", CustomMinimumSize = new Vector2(FieldWidth, 0) };
        numbers.AddChild(new KitFormField(() => L.Planner.Form.Environment, Environment));

        AddChild(numbers);
        AddChild(Submit);

        _status = new VBoxContainer { Name = "Status", ThemeTypeVariation = Variations.GapSm };
        AddChild(_status);
        AddChild(KitDivider.Horizontal());

        _result = new VBoxContainer { Name = "Result", ThemeTypeVariation = Variations.GapMd };
        AddChild(_result);

        _footer = new Label { Name = "Footer", ThemeTypeVariation = Variations.TextHint };
        KitText.Bind(_footer, FooterText);
        AddChild(_footer);

        // The effect lives only while the view is in the tree and is rebuilt on each re-entry. The
        // catalogue load is started and not awaited.
        TreeEntered += () =>
        {
            // Open the catalogue here too: the plan and its suggestions read it, and the user may land
            // on this view directly.
            _follow = _reactor.Effect(Sync);
            _ = _data.OpenCatalogAsync();
        };
        TreeExiting += () =>
        {
            _follow?.Dispose();
            _follow = null;
        };
    }

    public override void _Ready()
    {
        // Shown on entry at once, not a frame later.
        Sync();
    }

    // Tests read these: what the session's state shows, without a frame to reach Sync.
    public string HeadingShown => _result.GetNodeOrNull<Label>("Heading")?.Text ?? "";
    public IReadOnlyList<string> BottlenecksShown =>
        [.. (_result.GetNodeOrNull("Bottlenecks")?.GetChildren() ?? new Godot.Collections.Array<Node>()).OfType<Label>().Where(label => label.Name != "Title").Select(label => label.Text)];
    public KitAlert? Alert => _status.GetChildren().OfType<KitAlert>().FirstOrDefault();
    public string FooterShown => _footer.Text;

    // Tests drive a real send the way a press does.
    public Task SubmitAsync() => _form.SubmitAsync();

    private string Locale => _shell.Localizer.Locale;
    private CatalogIndex? Index => _data.Catalog.Value.Index;

    private Task SendAsync()
    {
        // The cast to a nullable type makes "any", which matches no entry, come back as null (no
        // environment) rather than the enum's zero value.
        var environment = Environments.Where(pair => pair.Id == Environment.Value).Select(pair => (PlanEnvironment?)pair.Environment).FirstOrDefault();

        // A null Number, meaning nothing readable in the field, is sent as 0.
        var form = new PlannerForm(PlannerForm.ItemOf(Index, Item.Text, _picked), Quantity.Number ?? 0,
            Period.Selected == "hour" ? PlanPeriod.Hour : PlanPeriod.Day, environment);

        // This compares against the form the session holds now, so it must run before PlanAsync is
        // called. Route switches and toggles survive a resend of the same tree.
        if (!form.SameTreeAs(_session.State.Value.Form)) _toggled.Clear();

        return _session.PlanAsync(form);
    }

    // What is typed changes the item — a choice is that item's name, so a name the user then types over is
    // no longer it; picking arrives through here too, with the write marked below.
    private void Typed()
    {
        // Any edit the user makes drops the chosen id, so Submit goes back to matching the free
        // text. Only the write made by Pick keeps it.
        if (!_picking) _picked = null;
        ShowSuggestions();
    }

    private void ShowSuggestions()
    {
        Clear(_suggestions);
        Suggestions.Clear();

        // Once an item has been chosen, or while the catalogue has no index yet, the list stays
        // empty. It returns once the user types over the choice or the index arrives.
        if (_picked is not null || Index is not { } index) return;

        foreach (var item in PlannerForm.Suggestions(index, Item.Text))
        {
            var link = new KitLink(() => L.Catalog.WithCode(item.Name.In(Locale), item.Id), action: () => Pick(item)) { Name = $"Suggestion {item.Id}" };

            Suggestions[item.Id] = link;
            _suggestions.AddChild(link);
        }
    }

    private void Pick(CatalogItem item)
    {
        // _picked is set before the text is written so that the Typed call the write sets off
        // already sees a choice and draws no suggestions.
        _picked = item.Id;
        _picking = true;
        // Setting a LineEdit's text from code does not emit text_changed in Godot, so the signal
        // is raised by hand on the next line. That is what runs Typed and clears the suggestions,
        // and _picking is held true around it so Typed keeps _picked.
        Item.Text = _shell.Localizer.Text(L.Catalog.WithCode(item.Name.In(Locale), item.Id));
        Item.EmitSignal(LineEdit.SignalName.TextChanged, Item.Text);
        _picking = false;

        // Focus moves on to the quantity, the next field the user fills in.
        Quantity.FocusTarget.GrabFocus();
    }

    // --- display ---------------------------------------------------------------------------------------

    private void Sync()
    {
        var state = _session.State.Value;
        var index = _data.Catalog.Value.Index;

        // Both checks compare references: a new state or index object counts as a move even when
        // its contents are equal, and the same references skip the whole redraw.
        var moved = !ReferenceEquals(state, _shown);
        if (!moved && ReferenceEquals(index, _shownIndex)) return;

        _shown = state;
        _shownIndex = index;
        _footer.Text = FooterText().Resolve(_shell.Localizer);

        // The status is redrawn only on a state move. Suggestions and the result are redrawn on
        // either move, because both read the catalogue index.
        if (moved) ShowStatus(state);
        ShowSuggestions();
        ShowResult();
    }

    // Loading, refused and failed: drawn only when the state moves, not when the catalogue lands. A refusal
    // that belongs to a field is reported under that field.
    private void ShowStatus(PlannerState state)
    {
        Clear(_status);

        switch (state.Load)
        {
            case PlannerLoad.Loading:
                _status.AddChild(new KitSpinner { Name = "Loading" });
                return;

            // The when-clauses mean a Refused state with no refusal or request, or a Failed state
            // with no error, draws nothing. Idle and every other load state draw nothing here too.
            case PlannerLoad.Refused when state is { Refusal: { } refusal, Request: { } request }:
                var problem = PlanTexts.Refusal(refusal, request, Index);

                switch (problem.Field)
                {
                    // Said where it belongs, under the field rather than among the page's messages.
                    case PlanField.Item:
                        ItemField.Validation.Report(problem.Text);
                        return;
                    case PlanField.Quantity:
                        QuantityField.Validation.Report(problem.Text);
                        return;
                    default:
                        _status.AddChild(new KitAlert(AlertKind.Error, () => problem.Text) { Name = "Refused" });
                        return;
                }

            case PlannerLoad.Failed when state.Error is { } error:
                _status.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code),
                    (() => L.Common.Retry, () => _ = _session.RetryAsync())) { Name = "Failed" });
                return;
        }
    }

    // The plan itself — or the prompt while nothing has been asked yet.
    private void ShowResult()
    {
        Clear(_result);
        Rows.Clear();
        Toggles.Clear();
        Routes.Clear();

        var state = _session.State.Value;

        if (state.Load == PlannerLoad.Idle)
        {
            var pick = KitText.Make(TextStyle.Caption, () => L.Planner.Pick, true);
            pick.Name = "Pick";
            _result.AddChild(pick);
            return;
        }

        // When a plan is present it is drawn whatever the load state is. With no plan and a state
        // other than Idle, the result area stays empty.
        if (state.Plan is not { } plan) return;

        var heading = KitText.Make(TextStyle.Title, () => PlanTexts.Heading(plan, Locale), true);
        heading.Name = "Heading";
        _result.AddChild(heading);

        Bottlenecks(plan);
        Totals(plan);

        var money = KitText.Make(TextStyle.Caption, () => PlanTexts.Money(plan.Money), true);
        money.Name = "Money";
        _result.AddChild(money);

        Tree(plan);
    }

    private void Bottlenecks(ProductionPlan plan)
    {
        var box = Section("Bottlenecks", () => L.Planner.Bottleneck.Title);

        if (plan.Bottlenecks.Count == 0)
        {
            box.AddChild(KitText.Make(TextStyle.Caption, () => L.Planner.Bottleneck.None, true));
            return;
        }

        foreach (var bottleneck in plan.Bottlenecks)
        {
            // Built from a function, like everything else here — the label follows the language live, a
            // line captured as text at build would not.
            var line = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(PlanTexts.Bottleneck(_shell.Localizer, plan, Index, bottleneck)), true);
            line.ThemeTypeVariation = Variations.TextWarning;
            box.AddChild(line);
        }
    }

    private void Totals(ProductionPlan plan)
    {
        var totals = plan.Totals;
        var box = Section("Totals", () => L.Planner.Totals.Title);

        Line(box, () => L.Catalog.Workers(totals.Workers.Operators, totals.Workers.Technicians));
        Line(box, () => L.Planner.Totals.WorkerHours(totals.OperatorHours, totals.TechnicianHours));
        Line(box, () => L.Planner.Totals.Power(totals.PowerMW));
        Line(box, () => L.Planner.Totals.Energy(totals.EnergyMWh));

        box.AddChild(KitText.Make(TextStyle.Caption, () => L.Planner.Totals.Raw, false));
        Links(box, "Raw", totals.Raw.Select(raw => (new CatalogEntry(CatalogEntryKind.Item, raw.Item), new Func<UiText>(() => PlanTexts.AmountOf(plan, Index, raw, Locale)))));

        box.AddChild(KitText.Make(TextStyle.Caption, () => L.Planner.Totals.Buildings, false));
        Links(box, "Buildings", totals.Buildings.Select(copies => (new CatalogEntry(CatalogEntryKind.Building, copies.Building), new Func<UiText>(() => L.Planner.Totals.Copies(copies.Copies, PlanTexts.BuildingName(Index, copies.Building, Locale))))));
    }

    private void Tree(ProductionPlan plan)
    {
        var box = Section("Tree", () => plan.Per == PlanPeriod.Hour ? L.Planner.Tree.TitleHour : L.Planner.Tree.TitleDay);

        // Whether each row is open comes from PlanTree reading the toggled paths, so the set
        // survives redraws and re-plans of the same tree.
        foreach (var row in PlanTree.Rows(plan.Root, _toggled))
        {
            var node = Node(plan, row);
            Rows[row.Path] = node;
            box.AddChild(node);
        }
    }

    private MarginContainer Node(ProductionPlan plan, PlanRow row)
    {
        var node = row.Node;
        // Godot node names cannot hold '/', so the path's separators become spaces. For example, a
        // path "a/b" gives a node named "Node a b".
        var indent = new MarginContainer { Name = $"Node {row.Path.Replace('/', ' ')}" };
        // The indent grows linearly with depth. A depth-0 row gets no margin, and a depth-2 row
        // gets twice Space(16).
        indent.AddThemeConstantOverride(ThemeItems.MarginLeft, row.Depth * _shell.Spec.Space(16));

        var body = new VBoxContainer { ThemeTypeVariation = Variations.GapXs };
        indent.AddChild(body);

        var head = new HBoxContainer { Name = "Head", ThemeTypeVariation = Variations.GapSm };

        if (row.HasInputs)
        {
            var toggle = new KitButton(ButtonKind.Icon, () => row.Open ? L.Planner.Tree.Close : L.Planner.Tree.Open, row.Open ? Icon.ChevronDown : Icon.ChevronRight)
            { Name = "Toggle" };
            toggle.Pressed += () => Toggle(row.Path);

            Toggles[row.Path] = toggle;
            head.AddChild(toggle);
        }

        head.AddChild(CatalogLink(new CatalogEntry(CatalogEntryKind.Item, node.Item), () => UiText.Verbatim(node.Name.In(Locale))));

        var amount = KitText.Make(TextStyle.Caption, () => PlanTexts.Amount(node), false);
        amount.Name = "Amount";
        amount.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(amount);

        body.AddChild(head);

        // The work lines need both a recipe and a building. A row marked ShowsWork that lacks
        // either shows only its head.
        if (row.ShowsWork && node is { Recipe: { } recipe, Building: { } building })
        {
            var made = new HFlowContainer { ThemeTypeVariation = Variations.FlowGapSm };
            made.AddChild(CatalogLink(new CatalogEntry(CatalogEntryKind.Recipe, recipe), () => L.Planner.Tree.Made(PlanTexts.RecipeName(Index, recipe, Locale), node.Copies, PlanTexts.BuildingName(Index, building, Locale))));

            body.AddChild(made);

            Line(body, () => L.Catalog.Workers(node.Workers.Operators, node.Workers.Technicians));
            Line(body, () => L.Planner.Tree.Power(node.PowerMW, node.EnergyMWh));
        }

        if (node.ByProducts.Count > 0)
            Line(body, () => L.Planner.Tree.ByProducts(string.Join(", ", node.ByProducts.Select(amount => _shell.Localizer.Text(PlanTexts.AmountOf(plan, Index, amount, Locale))))));

        if (PlanTexts.Leaf(node.Leaf) is { } leaf)
        {
            var reason = KitText.Make(TextStyle.Caption, () => leaf, true);
            reason.Name = "Leaf";
            reason.ThemeTypeVariation = Variations.TextHint;
            body.AddChild(reason);
        }

        // Without a current recipe there is nothing to switch from, so no selector is built and no
        // entry goes into Routes.
        if (row.CanSwitchRoute && node.Recipe is { } chosen)
        {
            var options = new List<ChoiceOption>();
            options.AddRange(node.Routes.Select(id => new ChoiceOption(id, () => UiText.Verbatim(PlanTexts.RecipeName(Index, id, Locale)))));

            var route = new KitSelect(options, chosen) { Name = "Route" };
            route.Changed += () =>
            {
                // A Changed event carrying the recipe already in use sends nothing, so only a real
                // change of route asks the session to re-plan.
                if (route.Selected is { } selected && selected != chosen) _ = _session.SwitchRouteAsync(node.Item, selected);
            };

            Routes[row.Path] = route;
            body.AddChild(new KitFormField(() => L.Planner.Tree.Route, route));
        }

        return indent;
    }

    private void Toggle(string path)
    {
        // Remove fails only when the path was absent, so each press flips the path's membership.
        // Only the result is redrawn; the status and the suggestions stay as they are.
        if (!_toggled.Remove(path)) _toggled.Add(path);
        ShowResult();
    }

    // A titled block, returning the box its rows go in.
    private VBoxContainer Section(string name, Func<Msg> title)
    {
        var box = new VBoxContainer { Name = name, ThemeTypeVariation = Variations.GapXs };
        var heading = KitText.Make(TextStyle.Heading, () => title(), false);
        heading.Name = "Title";

        box.AddChild(heading);
        _result.AddChild(box);
        return box;
    }

    // A totals list: one flow of links to the given items or buildings, labelled by a name that follows
    // the language live rather than being captured here.
    private void Links(VBoxContainer box, string name, IEnumerable<(CatalogEntry Entry, Func<UiText> Text)> entries)
    {
        var flow = new HFlowContainer { Name = name, ThemeTypeVariation = Variations.FlowGapSm };

        foreach (var (entry, text) in entries) flow.AddChild(CatalogLink(entry, text));

        box.AddChild(flow);
    }

    // A link out to the catalogue, opening at the entry it names; an entry with no address does nothing.
    private KitLink CatalogLink(CatalogEntry entry, Func<UiText> text) =>
        new(text, action: () =>
        {
            if (PanelCatalog.CatalogAddress(entry) is { } address) _shell.OpenAddress(address);
        })
        { Name = $"{entry.Kind} {entry.Id}" };

    private static void Line(VBoxContainer box, Func<UiText> text) =>
        box.AddChild(KitText.Make(TextStyle.Caption, text, true));

    private UiText FooterText()
    {
        // With no plan the footer text is the default UiText.
        if (_session.State.Value.Plan is not { } plan) return default;

        return L.Planner.Footer(CatalogTexts.ShortHash(plan.DataVersion));
    }

    private static void Clear(Node box)
    {
        // Each child is removed at once and only then queued for freeing. Nodes that are only
        // queued stay in the tree until the frame ends, so a new "Heading", "Bottlenecks" or
        // "Route" would clash with the old name and be renamed, and lookups by name would find the
        // old node.
        foreach (var child in box.GetChildren())
        {
            box.RemoveChild(child);
            child.QueueFree();
        }
    }

    // The environments the engine names, in this order, with the select's value for each. Both the select's
    // options and the value sent are built from this list, so they cannot fall out of step.
    private static readonly (string Id, PlanEnvironment Environment)[] Environments =
    {
        ("fertile", PlanEnvironment.Fertile),
        ("garden", PlanEnvironment.Garden),
        ("airless", PlanEnvironment.Airless),
        ("icy", PlanEnvironment.Icy),
    };
}
