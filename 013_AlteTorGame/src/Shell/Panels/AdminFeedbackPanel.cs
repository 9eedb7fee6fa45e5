/*
 * Runs the team feedback inbox screen: a collapsible filter form, the queue of feedback lines and
 * the open case with its place, triage, reply, templates, issue, images, technical data, timeline
 * and the sender's other cases. A reactive effect calls Sync, which compares each value the inbox
 * reports with the one last drawn and rebuilds only the surface whose value changed, while the
 * smaller ShowDraft and ShowBusy updates run on every pass. Buttons and fields hand each action to
 * the inbox's async methods and discard the returned tasks, so results come back only through
 * those reactive values. Image textures made for a case are kept in one list and disposed when the
 * case is rebuilt or the node is deleted.
 */
using AlteTor.Api.Admin;
using AlteTor.App.Admin.Inbox;
using AlteTor.App.Feedback;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Contracts;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Admin;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// The team inbox: the queue with its filters, the open case, its triage and the reply. Every decision is
/// <see cref="TeamInbox"/>'s. This panel renders what it reports and forwards what the team does; rebuilding per change
/// is enough for the queue and for a case, which come and go rather than stream.
/// </summary>
public partial class AdminFeedbackPanel : PanelView
{
    /// <summary>
    /// Every texture LoadImageAsync creates is added here, so FreeTextures can dispose all of them
    /// together.
    /// </summary>
    private readonly System.Collections.Generic.List<ImageTexture> _textures = new();
    /// <summary>
    /// Handle of the reactive effect that runs Sync; it is set while the node is bound and disposed
    /// and nulled when the binding ends.
    /// </summary>
    private Effect? _follow;
    private VBoxContainer? _filters;
    private VBoxContainer? _list;
    /// <summary>
    /// Holds the whole open case; BuildCase empties and refills it on every case change.
    /// </summary>
    private VBoxContainer? _case;
    private VBoxContainer? _templates;
    /// <summary>
    /// The issue section; its first child is the heading, which BuildIssue keeps when it clears the
    /// rest.
    /// </summary>
    private VBoxContainer? _issue;
    /// <summary>
    /// First child of the case area, so an action's failure is shown above every section.
    /// </summary>
    private VBoxContainer? _caseErrors;
    private Label? _triageIssues;
    private Label? _placeholderLeft;
    /// <summary>
    /// Zoomed view shared by every thumbnail of the current case; it is null when the case has no
    /// images.
    /// </summary>
    private TextureRect? _zoom;
    /// <summary>
    /// Null unless the current queue reports more pages; it is reset on each list rebuild so it
    /// never points at a freed button.
    /// </summary>
    public KitButton? LoadMore { get; private set; }

    /// <summary>Each line's button, so a test drives it.</summary>
    public Dictionary<Guid, Button> Lines { get; } = new();
    public InboxFilterFields? Fields { get; private set; }
    public KitButton? OpenPlace { get; private set; }
    public KitButton? GodView { get; private set; }
    public KitButton? ViewAs { get; private set; }

    /// <summary>Each template's use button, by id, so a test drives it.</summary>
    public Dictionary<Guid, KitButton> UseTemplate { get; } = new();
    public KitTextArea? ReplyBox { get; private set; }
    public KitButton? SendReply { get; private set; }
    public KitSelect? StatusSelect { get; private set; }
    public KitButton? SaveTriage { get; private set; }
    public KitButton? IssueButton { get; private set; }
    /// <summary>
    /// The windows returned by the last place opening; it stays empty until OpenPlace is pressed.
    /// </summary>
    public IReadOnlyList<WindowId> OpenedWindows { get; private set; } = Array.Empty<WindowId>();
    private TeamInbox Inbox => Shell.Host.AdminFeedback.Inbox;
    /// <summary>
    /// Passed as the size argument to FeedbackDetailPanel.Decode, and the decoded image serves both
    /// the thumbnail icon and the zoomed view.
    /// </summary>
    public const int ZoomSide = 1600;

    // What the screens already show, so one failing load or one mark read does not rebuild every surface.
    private InboxView? _shownView;
    /// <summary>
    /// The id is compared by value and the case by reference, so a reload that returns a new object
    /// for the same id still rebuilds the case.
    /// </summary>
    private (Guid? Id, TeamFeedbackView? Case) _shownCase;
    /// <summary>
    /// All three parts must match the current values, or Sync rebuilds the issue section.
    /// </summary>
    private (TeamFeedbackView? Case, IssueEdit? Edit, IssueStep Step) _shownIssue;
    private IReadOnlyList<ReplyTemplate>? _shownTemplates;
    /// <summary>
    /// The error the error box currently shows; BuildCase resets it to null because it also
    /// replaces that box.
    /// </summary>
    private AppError? _shownError;
    /// <summary>
    /// Id of the template open in the editor: the existing id, or a fresh version 7 Guid for a new
    /// template. Cancel and a successful save clear it.
    /// </summary>
    private Guid? _editingTemplate;
    /// <summary>
    /// Reply text carried across a rebuild of the same case; it is restored into the new reply box
    /// once one exists.
    /// </summary>
    private string? _keptReply;
    /// <summary>
    /// Facts of the shown case that Use reads for the reply locale and game version; ShowReply
    /// replaces this default with the case's facts.
    /// </summary>
    private CaseFacts _replyFacts = new CaseFacts(null, null, "");

    /// <summary>
    /// The sections are added in order (filters, queue, separator, case), so the screen always
    /// reads top to bottom in that order.
    /// </summary>
    protected override void Compose()
    {
        SetHeading(() => L.Admin.Feedback.Title);

        _filters = new VBoxContainer { Name = "Filters", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        Body.AddChild(_filters);
        BuildFilters();

        _list = new VBoxContainer { Name = "List", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapHair };
        Body.AddChild(_list);
        Body.AddChild(new HSeparator());

        _case = new VBoxContainer { Name = "Case", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapMd };
        Body.AddChild(_case);
        // The task is discarded; whatever the opening loads reaches the screen through the
        // reactive values Sync reads.
        _ = Inbox.OpenAsync();
        // Draws the current state at once, before the effect below exists.
        Sync();
        // The first delegate runs when the binding starts and creates the effect; the second
        // disposes it and clears the field, so the effect is tied to this node's life.
        NodeBindings.Bind(this, () => _follow = Shell.Host.Reactor.Effect(Sync), () => { _follow?.Dispose(); _follow = null; });
    }

    /// <summary>
    /// Each frame passes whether the panel is visible in the tree, so the inbox can tell whether
    /// anyone is looking; the task is discarded.
    /// </summary>
    public override void _Process(double delta) => _ = Inbox.TickAsync(IsVisibleInTree());

    public override void _Notification(int what)
    {
        // Predelete is the last notification before the node is freed, so the textures of the last
        // opened case are disposed here.
        if (what == NotificationPredelete) FreeTextures();
    }

    protected override void OnLocaleChanged()
    {
        // The queue is itself text (kind, status): forget what is on screen so it rebuilds.
        _shownView = null;
        // Clearing every shown marker makes the next Sync rebuild each surface with the new
        // locale's texts.
        _shownCase = default;
        _shownIssue = default;
        _shownTemplates = null;
        // _case exists only after Compose has run, so a locale change before composing does not
        // draw into missing containers.
        if (_case is not null) Sync();
    }

    private void Sync()
    {
        var view = Inbox.View.Value;
        // Reference comparison: any new InboxView object rebuilds the list, even if its contents
        // match.
        if (!ReferenceEquals(view, _shownView))
        {
            _shownView = view;
            BuildList(view);
        }
        var current = Inbox.Case.Value;
        var templates = Inbox.Templates.Value;
        // Example: while the same case reloads, the case goes from an object to null with the id
        // unchanged, so the box text is kept; the null case builds no reply box, so on the next
        // pass ReplyBox is null and the ?? keeps the earlier text until the loaded case restores
        // it. A different id clears the kept text.
        if (current.Id != _shownCase.Id || !ReferenceEquals(current.Case, _shownCase.Case))
        {
            // The same case reported again keeps the reply being typed across the rebuild, also
            // through a reload's empty state, which has no reply box.
            _keptReply = current.Id == _shownCase.Id ? ReplyBox?.Text ?? _keptReply : null;
            _shownCase = (current.Id, current.Case);
            // BuildCase makes new, empty issue and template containers, so forgetting both markers
            // forces them to be filled below.
            _shownIssue = default;
            _shownTemplates = null;
            BuildCase(current);
            if (_keptReply is not null && ReplyBox is not null)
            {
                ReplyBox.Text = _keptReply;
                // Restoring the text by code is followed by ReplyChanged so the send button and
                // the placeholder hint match the restored text.
                ReplyChanged();
            }
        }
        // The issue and template containers and the triage draft only exist once BuildCase has
        // drawn a loaded case, so they are left alone while no case is loaded.
        if (current.Case is not null)
        {
            if (!ReferenceEquals(current.Case, _shownIssue.Case) || !ReferenceEquals(current.Issue, _shownIssue.Edit) ||
                current.IssueStep != _shownIssue.Step)
            {
                _shownIssue = (current.Case, current.Issue, current.IssueStep);
                BuildIssue(current);
            }
            if (!ReferenceEquals(templates, _shownTemplates))
            {
                _shownTemplates = templates;
                BuildTemplates(templates);
            }
            // Runs on every pass, since a draft edit changes the case value without necessarily
            // rebuilding anything.
            ShowDraft(current);
        }
        // Runs even with no case loaded, so a failure is still shown and the busy state of any
        // remaining button stays current.
        ShowBusy(current);
    }

    private void BuildFilters()
    {
        // Fields keeps the inputs, so Apply can read them through Filter() and Clear can Reset
        // them.
        Fields = new InboxFilterFields();
        // The label is passed as a function, FiltersLabel, so it can show the active filter count.
        var toggle = new KitButton(ButtonKind.Ghost, FiltersLabel) { Name = "ToggleFilters" };
        var grid = new HFlowContainer { Name = "Fields", ThemeTypeVariation = AlteTor.Game.Theme.Variations.FlowGap };
        // The form starts hidden; the toggle flips its visibility on each press.
        grid.Visible = false;
        toggle.Pressed += () => grid.Visible = !grid.Visible;
        _filters!.AddChild(toggle);
        _filters.AddChild(grid);
        var fields = Fields;
        // The first option's empty code stands for any kind; the rest carry each kind's code with
        // its localized name.
        fields.Kind = new KitSelect(Enumerable.Repeat(new ChoiceOption("", () => L.Admin.Feedback.AnyKind), 1)
            .Concat(FeedbackTexts.Kinds.Select(kind =>
                new ChoiceOption(FeedbackTexts.Code(kind), () => (UiText)FeedbackTexts.Kind(kind)))).ToArray(), "");
        // Same pattern for status: an empty code for any status, then one option per
        // InternalStatus value.
        fields.Status = new KitSelect(Enumerable.Repeat(new ChoiceOption("", () => L.Admin.Feedback.AnyStatus), 1)
            .Concat(Enum.GetValues<InternalStatus>().Select(status =>
                new ChoiceOption(InboxCodes.Of(status), () => (UiText)InboxTexts.Status(status)))).ToArray(), "");
        Fields.Images = new KitSelect(
        [
            new ChoiceOption("Any", () => L.Admin.Feedback.ImagesAny),
            new ChoiceOption("With", () => L.Admin.Feedback.ImagesWith),
            new ChoiceOption("Without", () => L.Admin.Feedback.ImagesWithout),
        ], "Any");
        // An empty code means any assignee and "none" means unassigned; a specific assignee is
        // entered in the AssigneeId field instead.
        Fields.Assignee = new KitSelect(
        [
            new ChoiceOption("", () => L.Admin.Feedback.AssigneeAnyone),
            new ChoiceOption("none", () => L.Admin.Feedback.AssigneeNobody),
        ], "");
        Fields.UnreadOnly = new KitCheckbox(() => L.Admin.Feedback.UnreadOnly) { Name = "UnreadOnly" };
        grid.AddChild(Field(() => L.Admin.Feedback.Kind, fields.Kind));
        grid.AddChild(Field(() => L.Admin.Feedback.Status, fields.Status));
        // GameVersion, Os, GpuVendor, From, To, Tag, AssigneeId and Account are not created here;
        // they are used as InboxFilterFields provides them.
        grid.AddChild(Field(() => L.Admin.Feedback.GameVersion, fields.GameVersion));
        grid.AddChild(Field(() => L.Admin.Feedback.Os, fields.Os));
        grid.AddChild(Field(() => L.Admin.Feedback.GpuVendor, fields.GpuVendor));
        grid.AddChild(Field(() => L.Admin.Feedback.From, fields.From));
        grid.AddChild(Field(() => L.Admin.Feedback.To, fields.To));
        grid.AddChild(Field(() => L.Admin.Feedback.Images, fields.Images));
        grid.AddChild(Field(() => L.Admin.Feedback.Tag, fields.Tag));
        grid.AddChild(Field(() => L.Admin.Feedback.Assignee, fields.Assignee));
        grid.AddChild(Field(() => L.Admin.Feedback.AssigneeId, fields.AssigneeId));
        grid.AddChild(Field(() => L.Admin.Feedback.AccountId, fields.Account));
        grid.AddChild(fields.UnreadOnly);
        var row = new HBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        var apply = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Apply) { Name = "Apply" };
        // Apply builds the filter from the current field values and sends it to the inbox; the
        // task is discarded.
        apply.Pressed += () => _ = Inbox.FilterAsync(Fields.Filter());
        var clear = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.ClearFilters) { Name = "Clear" };
        // The inputs are reset before filtering with InboxFilter.None, so the form and the queue
        // agree afterward.
        clear.Pressed += () => { Fields.Reset(); _ = Inbox.FilterAsync(InboxFilter.None); };
        row.AddChild(apply);
        row.AddChild(clear);
        grid.AddChild(row);
    }

    private UiText FiltersLabel()
    {
        // Reads the filter of the currently reported view. Example: two active filters give
        // FiltersOn(2), none gives the plain Filters label.
        var count = Inbox.View.Value.Filter.Count;
        return count > 0 ? L.Admin.Feedback.FiltersOn(count) : L.Admin.Feedback.Filters;
    }

    private static KitFormField Field(Func<UiText> label, IKitField input, Func<UiText>? hint = null) =>
        new(label, input, null, hint) { CustomMinimumSize = new Vector2(180, 0) };

    private void BuildList(InboxView view)
    {
        // Lines and LoadMore are reset together with the children, so neither one refers to a
        // freed button.
        Clear(_list!);
        Lines.Clear();
        LoadMore = null;
        switch (view.Load)
        {
            // Idle and Loading both show the spinner, and the method returns before any line is
            // drawn.
            case InboxLoad.Idle:
            case InboxLoad.Loading:
                _list!.AddChild(new KitSpinner { Name = "Loading" });
                return;
            case InboxLoad.Failed:
                // A failed view without an error falls back to the "UNKNOWN" code for its message;
                // Retry resends the same filter the failed view carried.
                var code = view.Error?.Code ?? "UNKNOWN";
                _list!.AddChild(new KitAlert(AlertKind.Error,
                    () => L.Admin.Feedback.Failed(Shell.Text(L.Errors.ForCode(code))),
                    (() => L.Admin.Feedback.Retry, () => _ = Inbox.FilterAsync(view.Filter)))
                { Name = "Error" });
                return;
        }
        // An empty result gets a centered hint and no load-more button.
        if (view.Lines.Count == 0)
        {
            _list!.AddChild(Text(() => L.Admin.Feedback.Empty, AlteTor.Game.Theme.Variations.TextHint, center: true));
            return;
        }
        foreach (var item in view.Lines)
        {
            var row = LineButton(item, $"Feedback {item.Id:N}");
            // If an id appears twice, both rows stay on screen but Lines keeps only the last row
            // for that id.
            Lines[item.Id] = row;
            _list!.AddChild(row);
        }
        // The load-more button appears only when the view reports more; pressing it asks the inbox
        // for the next page.
        if (view.HasMore)
        {
            LoadMore = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.LoadMore)
            {
                Name = "LoadMore",
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            };
            LoadMore.Pressed += () => _ = Inbox.LoadMoreAsync();
            _list!.AddChild(LoadMore);
        }
    }

    /// <summary>
    /// Builds one clickable line; both the queue and the Others section use it, so pressing any
    /// line selects that case by id.
    /// </summary>
    private Button LineButton(TeamFeedbackLine item, string name)
    {
        var button = new Button
        {
            Name = name,
            ThemeTypeVariation = AlteTor.Game.Theme.Variations.MenuItem,
            FocusMode = Control.FocusModeEnum.All,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, Shell.Spec.ControlHeight * 1.6f),
        };
        // Mouse filter Ignore on the inner containers lets clicks pass through to the button
        // underneath.
        var row = new HBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm, MouseFilter = Control.MouseFilterEnum.Ignore };
        row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var texts = new VBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapHair, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        var title = KitText.Make(TextStyle.Body, () => UiText.Verbatim(item.Summary));
        // Long summaries and captions are cut with an ellipsis, so the line keeps its height.
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        texts.AddChild(title);
        var meta = KitText.Make(TextStyle.Caption, () => UiText.Verbatim(About(item)));
        meta.ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextHint;
        meta.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        texts.AddChild(meta);
        row.AddChild(texts);
        // The unread badge is shown only when there is at least one unread comment.
        if (item.UnreadComments > 0)
            row.AddChild(new KitBadge(() => L.Admin.Feedback.Unread(item.UnreadComments))
            { Name = "Unread", SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        button.AddChild(row);
        // Screen readers hear the same summary and caption that are drawn.
        button.AccessibilityName = item.Summary;
        button.AccessibilityDescription = About(item);
        button.Pressed += () => _ = Inbox.SelectAsync(item.Id);
        return button;
    }

    /// <summary>
    /// Builds the caption: kind, status and sent time always, then game version, OS, image count,
    /// issue number and tags only when present, joined with " · ". Example: version 1.2, issue 42
    /// and tags ui and crash add "1.2", "#42" and "ui, crash" after the first three parts.
    /// </summary>
    private string About(TeamFeedbackLine item)
    {
        var parts = new List<string>
        {
            Shell.Text(FeedbackTexts.Kind(item.Kind)),
            Shell.Text(InboxTexts.Status(item.Status)),
            Shell.Text(L.Feedback.Mine.SentAt(item.CreatedAt)),
        };
        if (!string.IsNullOrEmpty(item.GameVersion)) parts.Add(item.GameVersion!);
        if (!string.IsNullOrEmpty(item.Os)) parts.Add(item.Os!);
        if (item.ImageCount > 0) parts.Add(Shell.Text(L.Admin.Feedback.ImageCount(item.ImageCount)));
        // The issue number is formatted with the invariant culture, so it never gets locale group
        // separators.
        if (item.IssueNumber is { } number) parts.Add($"#{number.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        if (item.Tags.Count > 0) parts.Add(string.Join(", ", item.Tags));
        return string.Join(" · ", parts);
    }

    private void BuildCase(CaseView current)
    {
        // The previous case's pictures are disposed as soon as its nodes are cleared, since its
        // textures are no longer shown.
        Clear(_case!);
        FreeTextures();
        _zoom = null;
        _triageIssues = null;
        _placeholderLeft = null;
        // Every exposed button and label is nulled before building, so a case drawn without them
        // leaves no stale reference for tests, ShowDraft or ShowBusy.
        OpenPlace = GodView = ViewAs = null;
        ReplyBox = null; SendReply = null;
        StatusSelect = null; SaveTriage = null;
        IssueButton = null;
        UseTemplate.Clear();
        _caseErrors = new VBoxContainer { Name = "Errors" };
        _case!.AddChild(_caseErrors);
        // The error box is new and empty, so forgetting the shown error lets ShowBusy fill it
        // again.
        _shownError = null;
        var view = current.Case;
        if (view is null)
        {
            // With no case loaded: a spinner while busy, a hint to pick a case when none is
            // selected, and nothing else when a case is selected but neither loaded nor loading.
            if (current.Busy) _case!.AddChild(new KitSpinner { Name = "Loading" });
            else if (current.Id is null) _case!.AddChild(Text(() => L.Admin.Feedback.Pick, AlteTor.Game.Theme.Variations.TextHint, center: true));
            return;
        }
        var feedback = view.Feedback;
        var facts = CaseFacts.Of(feedback.TechnicalData);
        ShowAbout(feedback);
        ShowPlace(feedback);
        // An unsaved draft is used when the inbox reports one; otherwise the draft is built from
        // the feedback as stored.
        ShowTriage(current.Draft ?? TriageDraft.Of(feedback));
        ShowReply(facts);
        // Only the heading is drawn here; Sync then calls BuildIssue, because _shownIssue was
        // cleared.
        _issue = Section("Issue", () => L.Admin.Feedback.Issue.Title);
        _case!.AddChild(_issue);
        ShowImages(feedback);
        ShowTechnical(feedback, facts);
        ShowTimeline(feedback);
        ShowOthers(view);
    }

    private void ShowAbout(TeamFeedback feedback)
    {
        var header = new HBoxContainer { Name = "About", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        header.AddChild(new KitTag(() => FeedbackTexts.Kind(feedback.Kind)) { Name = "Kind" });
        header.AddChild(new KitTag(() => InboxTexts.Status(feedback.Status)) { Name = "Status" });
        header.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        header.AddChild(FeedbackStatusView.Make(feedback.PlayerStatus));
        _case!.AddChild(header);
        // The player-facing status text is resolved once at build; a locale change rebuilds the
        // case through OnLocaleChanged.
        var sees = Shell.Text(FeedbackTexts.Status(feedback.PlayerStatus));
        _case!.AddChild(Text(() => L.Admin.Feedback.PlayerSees(sees), AlteTor.Game.Theme.Variations.TextHint));
        _case!.AddChild(Paragraph("Summary", feedback.Summary, TextStyle.Heading));
        _case!.AddChild(Text(() => L.Admin.Feedback.Description, AlteTor.Game.Theme.Variations.TextLabel));
        _case!.AddChild(Paragraph("Description", feedback.Description, TextStyle.Body));
        _case!.AddChild(Text(() => L.Admin.Feedback.Sender, AlteTor.Game.Theme.Variations.TextLabel));
        // Sender line: the account id when there is one, otherwise whether a reply email was
        // given.
        Func<Msg> sender = feedback.AccountId is { } account
            ? () => L.Admin.Feedback.Account(account.ToString())
            : feedback.HasReplyEmail ? () => L.Admin.Feedback.WithReplyEmail
            : () => L.Admin.Feedback.WithoutReplyEmail;
        var who = Text(sender, AlteTor.Game.Theme.Variations.TextBody, true);
        who.Name = "Sender";
        _case!.AddChild(who);
    }

    private void ShowPlace(TeamFeedback feedback)
    {
        var section = Section("Place", () => L.Admin.Feedback.Place.Title);
        // A null plan means the place could not be read, so the button stays disabled and shows
        // that reason.
        var plan = PlaceReplay.Of(feedback.Place);
        OpenPlace = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Place.Open, AlteTor.Game.Theme.Icon.External)
        {
            Name = "OpenPlace",
            Hint = () => L.Admin.Feedback.Place.OpenHint,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        if (plan is null)
        {
            OpenPlace.Off = true;
            OpenPlace.DisabledReason = () => L.Admin.Feedback.Place.Unreadable;
        }
        else
        {
            // The id and plan are captured once, so the handler opens exactly the case it was
            // built for.
            var id = feedback.Id;
            OpenPlace.Pressed += () => OpenPlaceOf(id, plan);
        }
        var actions = new HFlowContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.FlowGap };
        actions.AddChild(OpenPlace);
        // God view and view-as are always built disabled, each with its own reason.
        GodView = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Place.GodView)
        { Name = "GodView", Off = true, DisabledReason = () => L.Admin.Feedback.Place.GodViewLater };
        actions.AddChild(GodView);
        ViewAs = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Place.ViewAs)
        { Name = "ViewAs", Off = true, DisabledReason = () => L.Admin.Feedback.Place.ViewAsLater };
        actions.AddChild(ViewAs);
        section.AddChild(actions);
        section.AddChild(Text(() => L.Admin.Feedback.Place.OpenHint, AlteTor.Game.Theme.Variations.TextHint, center: true));
        _case!.AddChild(section);
    }

    private void OpenPlaceOf(Guid id, ReplayPlan plan)
    {
        // The opened windows are stored so a test can inspect them; a toast then reports how many
        // entries the plan skipped, if any.
        OpenedWindows = FeedbackPlaceOpener.Open(Shell, id, plan);
        if (plan.Skipped.Count > 0)
            Shell.Toasts?.Show(Shell.Text(L.Admin.Feedback.Place.Skipped(plan.Skipped.Count)));
    }

    private void ShowTriage(TriageDraft draft)
    {
        var section = Section("Triage", () => L.Admin.Feedback.Triage.Title);
        // Unlike the filter, the triage status offers no "any" option; a draft without a status
        // starts with nothing selected.
        var statuses = Enum.GetValues<InternalStatus>().Select(status =>
            new ChoiceOption(InboxCodes.Of(status), () => (UiText)InboxTexts.Status(status))).ToArray();
        StatusSelect = new KitSelect(statuses, draft.Status is { } status ? InboxCodes.Of(status) : null) { Name = "TriageStatus" };
        var note = new KitTextInput { Name = "TriageNote", Text = draft.Note ?? "" };
        var tags = new KitTextInput { Name = "TriageTags", Text = string.Join(", ", draft.Tags) };
        // The duplicate and assignee ids start as text; an empty field stands for no value.
        var duplicate = new KitTextInput { Name = "TriageDuplicate", Text = draft.DuplicateOf?.ToString() ?? "" };
        var assignee = new KitTextInput { Name = "TriageAssignee", Text = draft.Assignee?.ToString() ?? "" };
        void Store()
        {
            // Store reads the draft the inbox currently holds, not the one this form was built
            // with, so each edit builds on the latest draft. With no draft it does nothing.
            var current = Inbox.Case.Value.Draft;
            if (current is null) return;
            // Tags go through WithTags as raw text; the two ids are trimmed and parsed, and text
            // that is not a Guid becomes null rather than an error.
            Inbox.Edit(current.WithTags(tags.Text) with
            {
                Status = InboxCodes.StatusOf(StatusSelect.Selected),
                Note = note.Text,
                DuplicateOf = Guid.TryParse(duplicate.Text.Trim(), out var id) ? id : null,
                Assignee = Guid.TryParse(assignee.Text.Trim(), out var account) ? account : null,
            });
        }
        // Every field calls Store on change, so the inbox always holds what the form shows and
        // ShowDraft can check it.
        StatusSelect.Changed += Store;
        note.Changed += Store;
        tags.Changed += Store;
        duplicate.Changed += Store;
        assignee.Changed += Store;
        var grid = new HFlowContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.FlowGap };
        grid.AddChild(Field(() => L.Admin.Feedback.Status, StatusSelect));
        grid.AddChild(Field(() => L.Admin.Feedback.Triage.Note, note, () => L.Admin.Feedback.Triage.NoteHint));
        grid.AddChild(Field(() => L.Admin.Feedback.Triage.Tags, tags, () => L.Admin.Feedback.Triage.TagsHint));
        grid.AddChild(Field(() => L.Admin.Feedback.Triage.DuplicateOf, duplicate));
        grid.AddChild(Field(() => L.Admin.Feedback.Triage.Assignee, assignee, () => L.Admin.Feedback.Triage.AssigneeHint));
        section.AddChild(grid);
        // Assign to me is offered only when the signed-in account id parses as a Guid.
        var signed = Shell.Host.Online.Session.Account.Value?.Id;
        if (signed is not null && Guid.TryParse(signed, out var mine))
        {
            var assign = new KitButton(ButtonKind.Ghost, () => L.Admin.Feedback.Triage.AssignToMe)
            { Name = "AssignToMe", Small = true, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            // Store is called directly after setting the text, so the assignment reaches the draft
            // on this press.
            assign.Pressed += () => { assignee.Text = mine.ToString(); Store(); };
            section.AddChild(assign);
        }
        // Filled by ShowDraft with the draft's problems, one per line.
        _triageIssues = new Label { Name = "TriageIssues", ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextHint, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        section.AddChild(_triageIssues);
        SaveTriage = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Triage.Save)
        { Name = "SaveTriage", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        SaveTriage.Pressed += Triage;
        section.AddChild(SaveTriage);
        _case!.AddChild(section);
    }

    /// <summary>A change that throws work away asks first; the rest is spoken where it started.</summary>
    private void Triage()
    {
        // With no draft there is nothing to save. A heavy draft needs a confirm with the danger
        // role first, and only a confirmed answer starts the save.
        var draft = Inbox.Case.Value.Draft;
        if (draft is null) return;
        if (draft.Heavy)
            KitConfirmDialog.Ask(this, () => L.Admin.Feedback.Triage.Title, () => L.Admin.Feedback.Triage.DuplicateReason,
                () => L.Admin.Feedback.Triage.Save, DialogRole.Danger,
                confirmed => { if (confirmed) _ = TriageAsync(); });
        else _ = TriageAsync();
    }

    private async Task TriageAsync()
    {
        // The toast is shown only when the save succeeded and the panel still exists after the
        // await.
        if (await Inbox.TriageAsync() && IsInstanceValid(this))
            Shell.Toasts?.Show(Shell.Text(L.Admin.Feedback.Triage.Saved));
    }

    private void ShowDraft(CaseView current)
    {
        // Does nothing without a draft, or when the triage controls have not been built.
        if (current.Draft is not { } draft || _triageIssues is null || SaveTriage is null) return;
        var issues = draft.Issues();
        // Example: two problems become two localized lines, the label shows, and saving stays
        // disabled until both are resolved.
        _triageIssues.Text = string.Join("\n", issues.Select(issue => Shell.Text(InboxTexts.Issue(issue))));
        _triageIssues.Visible = issues.Count > 0;
        // Save is also disabled when Change() reports nothing to change.
        SaveTriage.Off = issues.Count > 0 || draft.Change() is null;
    }

    private void ShowReply(CaseFacts facts)
    {
        var section = Section("Reply", () => L.Admin.Feedback.Reply.Title);
        _templates = new VBoxContainer { Name = "Templates", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        section.AddChild(_templates);
        // The reply box is five lines tall; the send button starts disabled until ReplyChanged
        // says otherwise.
        ReplyBox = new KitTextArea(null, 5) { Name = "ReplyText" };
        section.AddChild(Field(() => L.Admin.Feedback.Reply.Label, ReplyBox, () => L.Admin.Feedback.Reply.Hint));
        // The literal {version} token goes into the message, so the hint names the placeholder
        // itself.
        _placeholderLeft = Text(() => L.Admin.Feedback.Reply.PlaceholderLeft("{version}"), AlteTor.Game.Theme.Variations.TextHint);
        _placeholderLeft.Name = "PlaceholderLeft";
        _placeholderLeft.Visible = false;
        section.AddChild(_placeholderLeft);
        SendReply = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Reply.Send, AlteTor.Game.Theme.Icon.Send)
        { Name = "SendReply", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin, Off = true };
        ReplyBox.Changed += ReplyChanged;
        SendReply.Pressed += () => _ = ReplyAsync();
        section.AddChild(SendReply);
        _case!.AddChild(section);
        // The facts are stored after the section is built, so Use fills templates with this case's
        // locale and version.
        _replyFacts = facts;
    }

    /// <summary>A missing placeholder disables the send and is said where it is; the rest is spoken at send time.</summary>
    private void ReplyChanged()
    {
        // Without a case the reply controls are null, and there is nothing to update.
        if (ReplyBox is null || SendReply is null || _placeholderLeft is null) return;
        // A placeholder left in the text shows the hint and blocks sending; otherwise CanSend
        // alone decides.
        var missing = ReplyComposer.HasPlaceholder(ReplyBox.Text);
        _placeholderLeft.Visible = missing;
        SendReply.Off = missing || !ReplyComposer.CanSend(ReplyBox.Text);
    }

    private async Task ReplyAsync()
    {
        if (ReplyBox is not { } input) return;
        // The text is taken before the await, so what is sent is what was in the box at the press.
        var text = input.Text;
        if (await Inbox.ReplyAsync(text) && IsInstanceValid(this))
        {
            // The sent text leaves the box, so a kept reply is not sent twice.
            if (ReplyBox is not null && ReplyBox.Text == text)
            {
                ReplyBox.Text = "";
                ReplyChanged();
            }
            Shell.Toasts?.Show(Shell.Text(L.Admin.Feedback.Reply.Sent));
        }
    }

    private void BuildTemplates(IReadOnlyList<ReplyTemplate> templates)
    {
        // UseTemplate is rebuilt with the rows, so it only holds buttons that are on screen.
        Clear(_templates!);
        UseTemplate.Clear();
        _templates!.AddChild(Text(() => L.Admin.Feedback.Reply.Templates, AlteTor.Game.Theme.Variations.TextLabel));
        // An empty list still shows the heading, a hint and the new-template button.
        if (templates.Count == 0)
            _templates.AddChild(Text(() => L.Admin.Feedback.Reply.NoTemplates, AlteTor.Game.Theme.Variations.TextHint));
        foreach (var template in templates)
        {
            var row = new HBoxContainer { Name = $"Template {template.Id:N}", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
            var title = KitText.Make(TextStyle.Body,
                () => UiText.Verbatim(ReplyComposer.TitleOf(template, Shell.Localizer.Locale)));
            title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(title);
            var use = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Reply.UseTemplate) { Name = "Use", Small = true };
            use.Pressed += () => Use(template);
            UseTemplate[template.Id] = use;
            row.AddChild(use);
            var edit = new KitButton(ButtonKind.Ghost, () => L.Admin.Feedback.Reply.EditTemplate) { Name = "Edit", Small = true };
            edit.Pressed += () => EditTemplate(template);
            row.AddChild(edit);
            var delete = new KitButton(ButtonKind.Ghost, () => L.Admin.Feedback.Reply.DeleteTemplate, AlteTor.Game.Theme.Icon.Trash) { Name = "Delete", Small = true };
            // Delete asks first, with the template's title in the current locale as the message
            // and the costly role; only a confirmed answer deletes by id.
            delete.Pressed += () => KitConfirmDialog.Ask(this, () => L.Admin.Feedback.Reply.DeleteTemplate,
                () => UiText.Verbatim(ReplyComposer.TitleOf(template, Shell.Localizer.Locale)),
                () => L.Admin.Feedback.Reply.DeleteTemplate, DialogRole.Costly,
                confirmed => { if (confirmed) _ = Inbox.DeleteTemplateAsync(template.Id); });
            row.AddChild(delete);
            _templates.AddChild(row);
        }
        var add = new KitButton(ButtonKind.Ghost, () => L.Admin.Feedback.Reply.NewTemplate, AlteTor.Game.Theme.Icon.Plus)
        { Name = "NewTemplate", Small = true, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        // A null template opens the editor for a new template.
        add.Pressed += () => EditTemplate(null);
        _templates.AddChild(add);
    }

    /// <summary>Instant fill, shown in the box to change, and no confirm.</summary>
    private void Use(ReplyTemplate template)
    {
        // With no reply box there is no case to fill a reply for. The text in the box is replaced
        // with no confirm, and ReplyChanged then updates the send state.
        if (ReplyBox is null) return;
        ReplyBox.Text = ReplyComposer.Fill(template, _replyFacts.ReplyLocale, _replyFacts.GameVersion);
        ReplyChanged();
    }

    /// <summary>Both languages together; the save is enabled only once every text is filled.</summary>
    private void EditTemplate(ReplyTemplate? template)
    {
        // An existing template keeps its id, and a new one gets a version 7 Guid; the editor
        // replaces the template list until it is saved or cancelled.
        _editingTemplate = template?.Id ?? Guid.CreateVersion7();
        Clear(_templates!);
        UseTemplate.Clear();
        // Each field starts from that locale's entry and falls back to an empty string when the
        // entry or the template is missing.
        var titleEn = new KitTextInput { Name = "TitleEn", Text = TextOf(template?.Title, "en") };
        var titlePt = new KitTextInput { Name = "TitlePt", Text = TextOf(template?.Title, "pt-BR") };
        var textEn = new KitTextArea(null, 4) { Name = "TextEn", Text = TextOf(template?.Text, "en") };
        var textPt = new KitTextArea(null, 4) { Name = "TextPt", Text = TextOf(template?.Text, "pt-BR") };
        _templates!.AddChild(Field(() => L.Admin.Feedback.Reply.TemplateTitleEn, titleEn));
        _templates.AddChild(Field(() => L.Admin.Feedback.Reply.TemplateTextEn, textEn));
        _templates.AddChild(Field(() => L.Admin.Feedback.Reply.TemplateTitlePt, titlePt));
        _templates.AddChild(Field(() => L.Admin.Feedback.Reply.TemplateTextPt, textPt));
        _templates.AddChild(Text(() => L.Admin.Feedback.Reply.TemplateHint("{version}"), AlteTor.Game.Theme.Variations.TextHint, center: true));
        var bar = new HBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        var save = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Reply.SaveTemplate) { Name = "SaveTemplate" };
        void Validate() => save.Off = !ReplyComposer.Complete(titleEn.Text, titlePt.Text, textEn.Text, textPt.Text);
        titleEn.Changed += Validate;
        titlePt.Changed += Validate;
        textEn.Changed += Validate;
        textPt.Changed += Validate;
        // Validate runs once before any edit, so a new, empty template starts with its save button
        // disabled.
        Validate();
        // The id is read once and captured, so the save handler does not depend on the field
        // later.
        var id = _editingTemplate.Value;
        // Titles and texts are trimmed and saved under the "en" and "pt-BR" keys, matching the
        // keys the editor reads.
        save.Pressed += () => _ = SaveTemplateAsync(new ReplyTemplate(id,
            new Dictionary<string, string> { ["en"] = titleEn.Text.Trim(), ["pt-BR"] = titlePt.Text.Trim() },
            new Dictionary<string, string> { ["en"] = textEn.Text.Trim(), ["pt-BR"] = textPt.Text.Trim() }));
        var cancel = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Reply.Cancel) { Name = "CancelTemplate" };
        // Cancel drops the editor and redraws the list from the templates the inbox reports now.
        cancel.Pressed += () => { _editingTemplate = null; BuildTemplates(Inbox.Templates.Value); };
        bar.AddChild(save);
        bar.AddChild(cancel);
        _templates.AddChild(bar);
    }

    private static string TextOf(IReadOnlyDictionary<string, string>? texts, string locale) =>
        texts?.GetValueOrDefault(locale) ?? "";

    private async Task SaveTemplateAsync(ReplyTemplate template)
    {
        // Only a successful save closes the editor; after a failure the editor stays open with
        // what was typed.
        if (await Inbox.SaveTemplateAsync(template) && IsInstanceValid(this))
        {
            _editingTemplate = null;
            BuildTemplates(Inbox.Templates.Value);
        }
    }

    /// <summary>The issue step, each with its own button: pending reloads, a failure retries.</summary>
    private void BuildIssue(CaseView current)
    {
        // Everything but the section heading is removed; IssueButton is reset, so a step without a
        // button leaves none exposed.
        Clear(_issue!, keepHeading: true);
        IssueButton = null;
        switch (current.IssueStep)
        {
            case IssueStep.Open:
                // An issue with a URL opens it in the system's handler; without a URL the button
                // stays inert. A missing number shows as an empty string.
                if (current.Case?.Issue is { } done)
                {
                    var number = done.Number?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    IssueButton = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Issue.Open(number),
                        AlteTor.Game.Theme.Icon.External) { Name = "OpenIssue", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
                    var url = done.Url;
                    if (url is not null) IssueButton.Pressed += () => global::Godot.OS.ShellOpen(url.ToString());
                    _issue!.AddChild(IssueButton);
                    return;
                }
                // Open with no issue on the case falls through to the create path below.
                break;
            case IssueStep.Pending:
                _issue!.AddChild(Text(() => L.Admin.Feedback.Issue.Pending, AlteTor.Game.Theme.Variations.TextHint));
                // While the issue is pending, the only action is reloading the case to see if it
                // has been created.
                IssueButton = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Retry) { Name = "ReloadIssue", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
                IssueButton.Pressed += () => _ = Inbox.ReloadAsync();
                _issue!.AddChild(IssueButton);
                return;
            case IssueStep.Failed:
                if (current.Issue is null)
                {
                    // The stored failure reason is shown only when no preview is being edited; the
                    // retry or preview button follows below.
                    var reason = current.Case?.Issue?.Failure ?? "";
                    _issue!.AddChild(new KitAlert(AlertKind.Error, () => L.Admin.Feedback.Issue.Failed(reason)) { Name = "IssueFailed" });
                }
                break;
        }
        // When the issue step is off, the notice is shown, and any preview that exists below gets
        // a disabled create button.
        if (current.IssueStep == IssueStep.Off)
            _issue!.AddChild(Text(() => L.Admin.Feedback.Issue.Off, AlteTor.Game.Theme.Variations.TextHint, center: true));
        var edit = current.Issue;
        if (edit is null)
        {
            // No preview yet: one button asks the inbox for a preview, labeled Retry after a
            // failure and Create otherwise.
            IssueButton = new KitButton(ButtonKind.Secondary,
                current.IssueStep == IssueStep.Failed ? () => L.Admin.Feedback.Issue.Retry : () => L.Admin.Feedback.Issue.Create)
            { Name = "PreviewIssue", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            IssueButton.Pressed += () => _ = Inbox.PreviewIssueAsync();
            _issue!.AddChild(IssueButton);
            return;
        }
        _issue!.AddChild(Text(() => L.Admin.Feedback.Issue.PreviewHint, AlteTor.Game.Theme.Variations.TextHint, center: true));
        var title = new KitTextInput { Name = "IssueTitle", Text = edit.Title };
        var body = new KitTextArea(null, 10) { Name = "IssueBody", Text = edit.Body };
        _issue!.AddChild(Field(() => L.Admin.Feedback.Issue.IssueTitle, title));
        _issue!.AddChild(Field(() => L.Admin.Feedback.Issue.IssueBody, body));
        var bar = new HBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        IssueButton = new KitButton(ButtonKind.Primary, () => L.Admin.Feedback.Issue.Confirm) { Name = "CreateIssue" };
        // With issues off, the confirm button is disabled with the off reason, and no edit
        // handlers are attached.
        if (current.IssueStep == IssueStep.Off)
        {
            IssueButton.Off = true;
            IssueButton.DisabledReason = () => L.Admin.Feedback.Issue.Off;
        }
        else
        {
            // Each change checks CanCreate on a copy of the preview holding the current title and
            // body; the stored preview is only replaced on press.
            title.Changed += () => IssueButton.Off = !(edit with { Title = title.Text, Body = body.Text }).CanCreate;
            body.Changed += () => IssueButton.Off = !(edit with { Title = title.Text, Body = body.Text }).CanCreate;
            // The edited copy is stored in the inbox before creating, so the created issue uses
            // what is in the fields.
            IssueButton.Pressed += () => { Inbox.EditIssue(edit with { Title = title.Text, Body = body.Text }); _ = Inbox.CreateIssueAsync(); };
        }
        var cancel = new KitButton(ButtonKind.Secondary, () => L.Admin.Feedback.Issue.Cancel) { Name = "CancelIssue" };
        cancel.Pressed += Inbox.CancelIssue;
        bar.AddChild(IssueButton);
        bar.AddChild(cancel);
        _issue.AddChild(bar);
    }

    private void ShowImages(TeamFeedback feedback)
    {
        // Without images the section is not built and _zoom stays null.
        if (feedback.Images.Count == 0) return;
        var section = Section("Images", () => L.Admin.Feedback.ImagesTitle);
        section.AddChild(Text(() => L.Admin.Feedback.Zoom, AlteTor.Game.Theme.Variations.TextHint, center: true));
        var row = new HFlowContainer { Name = "Thumbnails", ThemeTypeVariation = AlteTor.Game.Theme.Variations.FlowGap };
        _zoom = new TextureRect
        {
            Name = "Zoom",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 420),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        // A left click on the zoomed picture hides it.
        _zoom.GuiInput += input =>
        {
            if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _zoom.Visible = false;
        };
        foreach (var info in feedback.Images)
        {
            var button = new Button
            {
                Name = $"Image {info.Position}",
                CustomMinimumSize = new Vector2(160, 100),
                ExpandIcon = true,
                IconAlignment = HorizontalAlignment.Center,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            };
            row.AddChild(button);
            // Each thumbnail loads on its own; the task is discarded and the button stays empty
            // until its picture arrives.
            _ = LoadImageAsync(button, info);
        }
        section.AddChild(row);
        section.AddChild(_zoom);
        _case!.AddChild(section);
    }

    private async Task LoadImageAsync(Button button, Api.Feedback.FeedbackImageInfo info)
    {
        // No bytes, or a button freed while waiting, leaves the thumbnail empty.
        var bytes = await Inbox.ImageAsync(info.Position);
        if (bytes is null || !IsInstanceValid(button)) return;
        // Decoding runs on the thread pool through Task.Run, and OnMainAsync brings the result
        // back, so the node and texture work below happens on the main thread.
        var image = await Shell.Host.MainThread.OnMainAsync(
            Task.Run(() => FeedbackDetailPanel.Decode(bytes, info.Format, ZoomSide)));
        // The case may have been rebuilt during decoding, so the button is checked again; an image
        // that will not be shown is disposed here.
        if (image is null || !IsInstanceValid(button) || !button.IsInsideTree()) { image?.Dispose(); return; }
        var texture = ImageTexture.CreateFromImage(image);
        image.Dispose();
        // Recorded so FreeTextures disposes it with the rest of this case's pictures.
        _textures.Add(texture);
        button.Icon = texture;
        button.Pressed += () =>
        {
            if (_zoom is null) return;
            // Example: pressing A shows A, pressing A again hides it, and pressing B while A is
            // shown switches to B.
            var wasShown = _zoom.Visible && ReferenceEquals(_zoom.Texture, texture);
            _zoom.Texture = texture;
            _zoom.Visible = !wasShown;
        };
    }

    private void ShowTechnical(TeamFeedback feedback, CaseFacts facts)
    {
        var section = Section("Technical", () => L.Admin.Feedback.Technical);
        // The technical data is shown as the readable text from CaseFacts, in a read-only box
        // eight lines tall.
        section.AddChild(ReadOnly("TechnicalData", facts.Readable, 8));
        section.AddChild(Text(() => L.Admin.Feedback.Log, AlteTor.Game.Theme.Variations.TextLabel));
        if (feedback.LogLines.Count == 0)
            section.AddChild(Text(() => L.Admin.Feedback.NoLog, AlteTor.Game.Theme.Variations.TextHint));
        else
            section.AddChild(ReadOnly("Log", string.Join("\n", feedback.LogLines), 8));
        // Recent errors get a section only when there is at least one.
        if (feedback.RecentErrors.Count > 0)
        {
            section.AddChild(Text(() => L.Admin.Feedback.RecentErrors, AlteTor.Game.Theme.Variations.TextLabel));
            section.AddChild(ReadOnly("RecentErrors", string.Join("\n", feedback.RecentErrors), 4));
        }
        _case!.AddChild(section);
    }

    private static KitTextArea ReadOnly(string name, string text, int lines) =>
        new(null, lines) { Name = name, Text = text, Editable = false };

    private void ShowTimeline(TeamFeedback feedback)
    {
        var section = Section("Timeline", () => L.Admin.Feedback.Timeline);
        // The first event is always the sending itself, at the feedback's creation time.
        section.AddChild(Event(() => L.Feedback.Detail.Sent, feedback.CreatedAt, null));
        foreach (var entry in feedback.Timeline)
        {
            // Entries are matched by their kind string; any other kind is skipped.
            switch (entry.Kind)
            {
                case "status_changed":
                    // The status text is resolved once at build; the status change shows its note,
                    // while reply and comment show their text.
                    var status = Shell.Text(InboxTexts.Status(entry.Status));
                    section.AddChild(Event(() => L.Admin.Feedback.EventStatus(status), entry.At, entry.Note));
                    break;
                case "reply":
                    section.AddChild(Event(() => L.Admin.Feedback.EventReply, entry.At, entry.Text));
                    break;
                case "comment":
                    section.AddChild(Event(() => L.Admin.Feedback.EventComment, entry.At, entry.Text));
                    break;
            }
        }
        _case!.AddChild(section);
    }

    /// <summary>The sender's other cases, shown only when the sender has an account.</summary>
    private void ShowOthers(TeamFeedbackView view)
    {
        // With no account id the section is not built at all; with an account but no other cases
        // it shows a hint.
        if (view.Feedback.AccountId is null) return;
        var section = Section("Others", () => L.Admin.Feedback.Others);
        if (view.Others.Count == 0) section.AddChild(Text(() => L.Admin.Feedback.NoOthers, AlteTor.Game.Theme.Variations.TextHint));
        foreach (var other in view.Others)
            section.AddChild(LineButton(other, $"Other {other.Id:N}"));
        _case!.AddChild(section);
    }

    private Control Event(Func<Msg> what, DateTimeOffset at, string? text)
    {
        var row = new VBoxContainer { Name = "Event", ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapHair };
        var head = new HBoxContainer { ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        var label = Text(what, AlteTor.Game.Theme.Variations.TextLabel);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(label);
        head.AddChild(Text(() => L.Feedback.Mine.SentAt(at), AlteTor.Game.Theme.Variations.TextHint));
        row.AddChild(head);
        // Body text is added only when it is neither null nor empty.
        if (text is not null && text.Length > 0)
            row.AddChild(Paragraph("Text", text, TextStyle.Body));
        return row;
    }

    /// <summary>Each action's button shows busy while anything runs; a failure shows above the case.</summary>
    private void ShowBusy(CaseView current)
    {
        // Each action button that exists shows loading while the case is busy.
        foreach (var button in new[] { SendReply, SaveTriage, IssueButton })
            if (button is not null) button.Loading = current.Busy;
        // The error box is only rebuilt when the reported error object changes; a null error just
        // empties it.
        if (_caseErrors is null || ReferenceEquals(current.Error, _shownError)) return;
        _shownError = current.Error;
        Clear(_caseErrors);
        if (current.Error is { } error)
            _caseErrors.AddChild(new KitAlert(AlertKind.Error, () => L.Errors.ForCode(error.Code)) { Name = "CaseError" });
    }

    private VBoxContainer Section(string name, Func<Msg> title)
    {
        var section = new VBoxContainer { Name = name, ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapSm };
        // The heading is always the section's first child, which BuildIssue relies on when it
        // keeps it.
        section.AddChild(Text(title, AlteTor.Game.Theme.Variations.TextTitle));
        return section;
    }

    private static Label Paragraph(string name, string text, TextStyle style)
    {
        // Paragraphs show feedback text verbatim, so it is not treated as a translation key.
        var label = KitText.Make(style, () => UiText.Verbatim(text), true);
        label.Name = name;
        return label;
    }

    private static void Clear(Node node, bool keepHeading = false)
    {
        // The loop runs over the array GetChildren returned, so removing children inside it does
        // not change what is iterated; skipping one keeps the heading.
        foreach (var child in node.GetChildren()
            .Skip(keepHeading ? 1 : 0))
        {
            // The child is removed right away, before its queued free, so later lookups and new
            // children no longer see it.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>A zoomed or replaced picture is disposed here, or a long inbox holds every full image it has opened.</summary>
    private void FreeTextures()
    {
        // The list is cleared after disposing, so a second call, such as a rebuild followed by
        // predelete, does not dispose the same texture again.
        foreach (var texture in _textures) texture.Dispose();
        _textures.Clear();
    }
}
