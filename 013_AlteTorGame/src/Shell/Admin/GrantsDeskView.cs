/*
 * A Godot panel where staff give an item to a company or take one from it, and browse recent
 * grants with an optional company filter. The constructor builds the form, the Review button, a
 * result line and the list. Entering the tree subscribes Sync to the reactor and asks AdminGrants
 * to open, and leaving the tree disposes that subscription. Review turns the form into a
 * GrantDraft and, if it validates, opens a HeavyActionForm whose confirmation calls GrantAsync.
 * Sync redraws the result line and the list from each new GrantsView snapshot.
 */
using AlteTor.App;
using AlteTor.App.Admin;
using AlteTor.App.Theming;
using AlteTor.Api.Admin;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Admin;

/// <summary>The grants desk: give or take an item, the recent list with a company filter.</summary>
public sealed partial class GrantsDeskView : VBoxContainer
{
    private readonly ShellContext _shell;
    private readonly AdminGrants _grants;
    private readonly AdminMode _admin;
    private readonly Reactor _reactor;
    private readonly Label _result;
    private readonly VBoxContainer _list;
    /// <summary>
    /// Reactive subscription that reruns Sync; it exists only between TreeEntered and TreeExiting.
    /// </summary>
    private Effect? _follow;
    /// <summary>
    /// The snapshot last drawn, which Sync compares by reference to skip redundant rebuilds.
    /// </summary>
    private GrantsView? _shown;
    /// <summary>
    /// The validation alert currently placed above Review, replaced or removed on the next review
    /// attempt.
    /// </summary>
    private KitAlert? _formAlert;

    public KitSelect Direction { get; }
    public KitTextInput Company { get; }
    public KitTextInput Container { get; }
    public KitTextInput Item { get; }
    public KitTextInput Quantity { get; }
    public KitSelect Measure { get; }
    public KitSelect Category { get; }
    public KitButton Review { get; }
    public KitTextInput FilterCompany { get; }

    /// <summary>The action form a review opened, while it is open.</summary>
    public HeavyActionForm? Form { get; private set; }
    /// <summary>The last grant's confirmation line, as shown.</summary>
    public string ResultShown => _result.Text;
    /// <summary>The lines this desk shows, keyed by the transaction.</summary>
    public Dictionary<long, Control> Lines { get; } = [];

    public GrantsDeskView(ShellContext shell, AdminGrants grants, AdminMode admin, Reactor reactor)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _admin = admin ?? throw new ArgumentNullException(nameof(admin));
        _reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));

        Name = "Grants";
        ThemeTypeVariation = Variations.GapMd;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // A refusal from AdminGrants shows as an info alert at the top, and further down it also
        // disables Review with the same text.
        if (grants.Refusal is { } refusal)
            AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "Refusal" });

        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Grants.NewTitle));

        Direction = new KitSelect([
            new ChoiceOption("Give", () => L.Admin.Grants.Give),
            new ChoiceOption("Take", () => L.Admin.Grants.Take),
        ], selected: "Give") { Name = "Direction" };
        Company = new KitTextInput(() => L.Admin.Grants.Company) { Name = "Company" };
        Container = new KitTextInput(() => L.Admin.Grants.Container) { Name = "Container" };
        Item = new KitTextInput(() => L.Admin.Grants.Item) { Name = "Item" };
        Quantity = new KitTextInput(() => L.Admin.Grants.Quantity) { Name = "Quantity" };
        Measure = new KitSelect([
            new ChoiceOption("Tonnes", () => L.Admin.Grants.Measure.Tonnes),
            new ChoiceOption("Units", () => L.Admin.Grants.Measure.Units),
        ], selected: "Tonnes") { Name = "Measure" };
        Category = new KitSelect([
            Option(GrantReasonCategory.Compensation),
            Option(GrantReasonCategory.Correction),
            Option(GrantReasonCategory.Test),
            Option(GrantReasonCategory.Other),
        ], selected: GrantReasonCategory.Compensation.ToString()) { Name = "Category" };

        GridContainer fields = new() { Name = "Fields", Columns = 2 };
        // The grid fills left to right, so this order gives rows Direction/Company,
        // Container/Item, Quantity/Measure, then Category alone.
        foreach (Control field in (Control[])[Direction, Company, Container, Item, Quantity, Measure, Category])
        {
            field.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            fields.AddChild(field);
        }
        AddChild(fields);

        Review = new KitButton(ButtonKind.Primary, () => L.Admin.Grants.Review)
        {
            Name = "Review",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        if (grants.Refusal is { } reviewRefusal)
        {
            Review.Off = true;
            Review.DisabledReason = () => reviewRefusal;
        }
        Review.Pressed += OpenReview;
        AddChild(Review);
        AddChild(Hint(() => L.Admin.Grants.MailLater));

        // Starts empty, and Sync later writes Text directly from the view's last result.
        _result = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(""));
        _result.Name = "Result";
        AddChild(_result);

        AddChild(KitDivider.Horizontal());
        AddChild(KitText.Make(TextStyle.Heading, () => L.Admin.Grants.ListTitle));

        HBoxContainer filter = new() { ThemeTypeVariation = Variations.GapSm };
        FilterCompany = new KitTextInput(() => L.Admin.Grants.FilterCompany)
        {
            Name = "FilterCompany",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        KitButton apply = new(ButtonKind.Secondary, () => L.Admin.Grants.Apply) { Name = "Apply" };
        apply.Pressed += ApplyFilter;
        filter.AddChild(FilterCompany);
        filter.AddChild(apply);
        AddChild(filter);

        _list = new VBoxContainer { Name = "List", ThemeTypeVariation = Variations.GapSm };
        AddChild(_list);

        // The subscription is made on entering rather than in the constructor, so a node that is
        // removed and re-added gets a fresh one to match the disposal on exit. OpenAsync is
        // started again on every entry and is not awaited.
        TreeEntered += () =>
        {
            _follow = _reactor.Effect(Sync);
            grants.OpenAsync();
        };
        TreeExiting += () => { _follow?.Dispose(); _follow = null; };
    }

    /// <summary>
    /// Draws the current snapshot once at ready; if the snapshot has not changed, a later Sync call
    /// returns at the reference check.
    /// </summary>
    public override void _Ready() => Sync();

    private static ChoiceOption Option(GrantReasonCategory category) =>
        new(category.ToString(), () => CategoryText(category));

    /// <summary>
    /// Null and any category without its own case use the Other text.
    /// </summary>
    private static Msg CategoryText(GrantReasonCategory? category) => category switch
    {
        GrantReasonCategory.Compensation => L.Admin.Grants.Category.Compensation,
        GrantReasonCategory.Correction => L.Admin.Grants.Category.Correction,
        GrantReasonCategory.Test => L.Admin.Grants.Category.Test,
        _ => L.Admin.Grants.Category.Other,
    };

    private static Label Hint(Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Label, text);
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }

    /// <summary>
    /// A selection that does not parse as its enum falls back to Give, Tonnes or Other. The text
    /// fields are passed unchecked, and GrantDraft.Problems decides whether they are usable.
    /// </summary>
    private GrantDraft Draft() => new()
    {
        Direction = Enum.TryParse(Direction.Selected, out GrantDirection direction) ? direction : GrantDirection.Give,
        Company = Company.Text,
        Container = Container.Text,
        Item = Item.Text,
        Quantity = Quantity.Text,
        Measure = Enum.TryParse(Measure.Selected, out GrantMeasure measure) ? measure : GrantMeasure.Tonnes,
        Category = Enum.TryParse(Category.Selected, out GrantReasonCategory category)
            ? category : GrantReasonCategory.Other,
    };

    private void OpenReview()
    {
        // Clears the previous attempt's alert first, so at most one validation message is on
        // screen.
        if (_formAlert is not null)
        {
            RemoveChild(_formAlert);
            _formAlert.QueueFree();
            _formAlert = null;
        }
        GrantDraft draft = Draft();
        IReadOnlyList<Msg> problems = draft.Problems();
        // Only the first problem is shown, so with two problems the user fixes them one review at
        // a time.
        if (problems is [{ } problem, ..])
        {
            _formAlert = new KitAlert(AlertKind.Error, () => problem) { Name = "FormAlert" };
            AddChild(_formAlert);
            // Moving the alert to Review's current index shifts Review down one slot, so the alert
            // sits directly above the button.
            MoveChild(_formAlert, Review.GetIndex());
            return;
        }

        // The request is built only after validation found no problems.
        GrantRequest request = draft.Request();
        // Amount and category are turned into strings once here, and the title, effect and action
        // lambdas below capture these fixed values.
        string amount = _shell.Text(draft.AmountText());
        string category = _shell.Text(CategoryText(request.Category));
        bool give = request.Direction == GrantDirection.Give;
        Form = new HeavyActionForm(
            _admin,
            AdminGrants.GrantAction,
            () => give ? L.Admin.Grants.GiveTitle : L.Admin.Grants.TakeTitle,
            () => give
                ? L.Admin.Grants.GiveEffect(amount, request.Item, request.Quanta, request.CompanyId.ToString(),
                    request.Container.ToString(), category)
                : L.Admin.Grants.TakeEffect(request.CompanyId.ToString(), amount, request.Item, request.Quanta,
                    request.Container.ToString(), category),
            () => give ? L.Admin.Grants.GiveAction(amount, request.Item) : L.Admin.Grants.TakeAction(amount, request.Item),
            (heavy, cancel) => _grants.GrantAsync(draft, heavy, cancel));
        // Clearing Form when the action finishes keeps the property non-null only while a form is
        // open.
        Form.Done += () => Form = null;
        Form.Open(this);
    }

    /// <summary>Re-reads the recent list within the filled company.</summary>
    private void ApplyFilter()
    {
        // Blank input sends a null company. Text that is not a GUID marks the field invalid and
        // returns without a request, so the current list stays.
        string text = FilterCompany.Text.Trim();
        Guid? company = null;
        if (text.Length > 0)
        {
            if (!Guid.TryParse(text, out Guid id))
            {
                FilterCompany.Invalid = true;
                return;
            }
            company = id;
        }
        FilterCompany.Invalid = false;
        _grants.ApplyAsync(company);
    }

    private void Sync()
    {
        GrantsView view = _grants.View.Value;
        // Each change publishes a new snapshot instance, so seeing the same instance again means
        // there is nothing to redraw.
        if (ReferenceEquals(view, _shown)) return;
        _shown = view;

        _result.Text = view.LastResult is { } last
            ? _shell.Text(L.Admin.Grants.Done(last.Item, last.Place, last.Before, last.After, last.TransactionId))
            : "";
        // Children are detached before QueueFree so they leave the list at once. Otherwise Godot
        // would rename new siblings such as "Loading" or "Empty" that clash with the names of
        // nodes still awaiting freeing.
        foreach (Node child in _list.GetChildren())
        {
            _list.RemoveChild(child);
            child.QueueFree();
        }
        Lines.Clear();

        // A list refusal for the filtered company replaces the whole list section, though the
        // result line above was already updated.
        if (_grants.ListRefusal(view.Company) is { } refusal)
        {
            _list.AddChild(new KitAlert(AlertKind.Info, () => refusal) { Name = "ListRefusal" });
            return;
        }
        // The error alert is added in addition to whatever the load state below draws, and its
        // retry reopens the desk.
        if (view.Error is { } error)
        {
            _list.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code), (() => L.Common.Retry, () => _grants.OpenAsync())) { Name = "Error" });
        }
        switch (view.Load)
        {
            case AdminLoad.Idle or AdminLoad.Loading:
                _list.AddChild(new KitSpinner { Name = "Loading" });
                break;
            // A failed load adds nothing more, leaving only the error alert if one is present.
            case AdminLoad.Failed:
                break;
            default:
                // Any other load state counts as loaded, and an empty result shows a single
                // caption instead of rows.
                if (view.Grants.Count == 0)
                {
                    Label label = KitText.Make(TextStyle.Caption, () => L.Admin.Grants.Empty);
                    label.Name = "Empty";
                    _list.AddChild(label);
                    break;
                }
                foreach (GrantRecord grant in view.Grants)
                {
                    Control line = Line(grant);
                    // Lines is keyed by transaction id, so if two records share an id both rows
                    // are added but the dictionary keeps only the later one.
                    Lines[grant.TransactionId] = line;
                    _list.AddChild(line);
                }
                if (view.HasMore)
                {
                    // The button's loading state follows LoadingMore while a further page is being
                    // fetched.
                    KitButton more = new(ButtonKind.Secondary, () => L.Admin.Grants.LoadMore)
                    {
                        Name = "LoadMore",
                        Loading = view.LoadingMore,
                        SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
                    };
                    more.Pressed += () => _grants.LoadMoreAsync();
                    _list.AddChild(more);
                }
                break;
        }
    }

    private Control Line(GrantRecord grant)
    {
        VBoxContainer row = new() { Name = $"Grant {grant.TransactionId}", ThemeTypeVariation = Variations.GapHair };
        // The company id is formatted once, outside the text lambda.
        string company = grant.CompanyId.ToString();
        row.AddChild(KitText.Make(TextStyle.Caption, () => grant.Direction == GrantDirection.Give
            ? L.Admin.Grants.LineGive(grant.At, grant.Quanta, grant.Item, company)
            : L.Admin.Grants.LineTake(grant.At, grant.Quanta, grant.Item, company)));
        row.AddChild(Hint(() => L.Admin.Grants.LineDetail(grant.Container.ToString(), grant.StaffAccountId,
            _shell.Text(CategoryText(grant.Category)), grant.TransactionId)));
        row.AddChild(KitDivider.Horizontal());
        return row;
    }
}
