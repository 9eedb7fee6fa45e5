/*
 * Renders the notification centre's entries as a list grouped by local calendar day, with category
 * filter chips, mark-all and clear actions, and live relative timestamps. The panel holds no
 * entries of its own: Render throws away and rebuilds every chip, day group and row from the
 * centre on each call. It runs after Compose, on a locale change, when a filter chip is picked,
 * and whenever the centre raises Changed. While rows are built, each one registers its time and
 * deadline labels in the panel's _times list. WriteTimes fills those labels, and _Process calls it
 * again once the earliest refresh time has passed. Activating a row goes back through the panel's
 * Open, which asks the centre where to go.
 */
using AlteTor.App.Notifications;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// Everything that asked to be seen, with what still needs an answer at the top.
/// The centre is the one and only list: this renders it, it does not own it.
/// </summary>
public partial class NotificationsPanel : PanelView
{
    /// <summary>One row: the mark-as-read is its own button, not a keyboard chord.</summary>
    public sealed partial class NotificationRow : PanelContainer
    {
        /// <summary>
        /// Owning panel, used to open this row's entry on activation; it is null only for the
        /// parameterless constructor.
        /// </summary>
        private readonly NotificationsPanel _panel;
        /// <summary>
        /// Pointer-over state read by Restyle, where keyboard focus still takes priority over
        /// hover.
        /// </summary>
        private bool _hover;

        /// <summary>
        /// Gives a parameterless constructor, which builds an empty row with no children, handlers
        /// or style.
        /// </summary>
        public NotificationRow() : this(null!, null!)
        {
        }

        public NotificationRow(NotificationsPanel panel, CenterEntry entry)
        {
            _panel = panel;
            Entry = entry;
            // With no panel there is no shell to read text and fonts from, so the rest of the
            // setup is skipped.
            if (panel is null) return;

            var shell = panel.Shell;
            var notice = entry.Notification;
            // The row takes focus and stops mouse events so that _GuiInput sees clicks and keys.
            // Every decorative child sets Ignore so that clicks on them reach the row.
            FocusMode = FocusModeEnum.All;
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;

            var line = new HBoxContainer
            {
                Name = "Line", ThemeTypeVariation = Variations.GapSm,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // Maps the notice level through the toast layer, so the row shows the same icon and
            // colour role as the matching toast.
            var level = ToastLayer.KindOf(notice.Level);
            line.AddChild(new KitIcon(AlertLook.Icon(level), 16, AlertLook.Role(level))
            {
                Name = "Level", SizeFlagsVertical = SizeFlags.ShrinkBegin,
                MouseFilter = MouseFilterEnum.Ignore,
            });

            var text = new VBoxContainer
            {
                Name = "Text", SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // Zero separation keeps the title, body and meta lines tightly stacked.
            text.AddThemeConstantOverride(ThemeItems.Separation, 0);
            Title = NotificationRow.Text(
                "Title", shell.Text(notice.Title), Variations.TextBody, wrap: true);
            // Unread titles get a weight-600 font. Read titles keep their normal weight and are
            // dimmed to the secondary text colour.
            if (!entry.Read)
                Title.AddThemeFontOverride(ThemeItems.Font, shell.Host.Fonts.Sans(600));
            else
                Title.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
            text.AddChild(Title);

            if (notice.Body is { } body)
                text.AddChild(NotificationRow.Text(
                    "Body", shell.Text(body), Variations.TextHint, wrap: true));

            var meta = new HFlowContainer
            {
                Name = "Meta", ThemeTypeVariation = Variations.FlowGap,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // Left blank here because WriteTimes writes the relative text. Pass lets the label
            // receive hover for its exact-time tooltip while clicks still travel up to the row.
            var time = NotificationRow.Text("Time", "", Variations.TextCaption);
            time.MouseFilter = MouseFilterEnum.Pass;
            KitTooltip.Set(time, () => L.Notifications.Exact(notice.At));
            meta.AddChild(time);
            // The false flag marks this label as the notice's own time, not a deadline.
            panel._times.Add((time, notice.At, false));
            // A "repeated" caption appears only when the entry stands for more than one
            // occurrence.
            if (entry.Count > 1)
                meta.AddChild(NotificationRow.Text("Repeated",
                    shell.Text(L.Notifications.Repeated(entry.Count)), Variations.TextCaption));
            if (notice.Deadline is { } deadline)
            {
                var by = NotificationRow.Text(
                    "Deadline", "", Variations.TextWarning);
                by.MouseFilter = MouseFilterEnum.Pass;
                KitTooltip.Set(by, () => L.Notifications.Exact(deadline));
                meta.AddChild(by);
                // The true flag makes WriteTimes wrap the relative text in the deadline message.
                panel._times.Add((by, deadline, true));
            }
            text.AddChild(meta);
            line.AddChild(text);

            // Only unread rows get the accent dot and the mark-read button, so a read row has
            // neither.
            if (!entry.Read)
            {
                line.AddChild(new ColorRect
                {
                    Name = "Unread", Color = GamePalette.Accent,
                    CustomMinimumSize = new Vector2(8, 8),
                    SizeFlagsVertical = SizeFlags.ShrinkBegin,
                    MouseFilter = MouseFilterEnum.Ignore,
                });
                var read = new Button
                {
                    Name = "MarkRead", ThemeTypeVariation = Variations.ButtonIcon,
                    Icon = Icons.Get(Icon.Check, 16),
                    IconAlignment = HorizontalAlignment.Center,
                    FocusMode = FocusModeEnum.All,
                    MouseDefaultCursorShape = CursorShape.PointingHand,
                    SizeFlagsVertical = SizeFlags.ShrinkBegin,
                    CustomMinimumSize = new Vector2(24, 24),
                    AccessibilityName = shell.Text(L.Notifications.MarkRead),
                };
                KitTooltip.Set(read, () => L.Notifications.MarkRead);
                // Marks just this entry by id, without opening it the way activating the row does.
                read.Pressed += () => panel.Centre.MarkRead(entry.Id);
                line.AddChild(read);
            }
            AddChild(line);

            // Screen readers get the title alone, or the title described by the body when a body
            // exists.
            this.AccessibilityName = notice.Body is { } mark
                ? shell.Text(L.Kit.Field.Described(shell.Text(notice.Title), shell.Text(mark)))
                : shell.Text(notice.Title);
            MouseEntered += () => { _hover = true; Restyle(); };
            MouseExited += () => { _hover = false; Restyle(); };
            FocusEntered += Restyle;
            FocusExited += Restyle;
            Restyle();
        }

        public CenterEntry Entry { get; }
        public Label Title { get; }

        /// <summary>
        /// A left click acts on release, and Enter, keypad Enter or Space act on press. The event
        /// is accepted so it goes no further up the tree, and the panel opens the entry.
        /// </summary>
        public override void _GuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }
                or InputEventKey { Pressed: true, Keycode: Key.Enter or Key.KpEnter }
                or InputEventKey { Pressed: true, Keycode: Key.Space })
            {
                AcceptEvent();
                _panel.Open(Entry);
            }
        }

        private void Restyle()
        {
            // Borrows the MenuItem variation's focus, hover or normal stylebox, in that order of
            // priority, as this container's own panel style.
            AddThemeStyleboxOverride(ThemeItems.Panel, GetThemeStylebox(
                HasFocus() ? ThemeItems.Focus : _hover ? ThemeItems.Hover : ThemeItems.Normal,
                Variations.MenuItem));
        }

        /// <summary>
        /// Builds a label that ignores the mouse so the row receives clicks. Wrapped labels use
        /// WordSmart autowrap; the others do not wrap.
        /// </summary>
        private static Label Text(string name, string text, StringName variation,
            bool wrap = false) => new()
        {
            Name = name, Text = text, ThemeTypeVariation = variation,
            AutowrapMode = wrap
                ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    private readonly HFlowContainer _filters = new() { Name = "Filters" };
    private readonly VBoxContainer _list = new() { Name = "List" };
    /// <summary>
    /// Each label that shows a relative time, with the instant it describes and whether it is a
    /// deadline. Render clears and refills it.
    /// </summary>
    private readonly List<(Label Time, DateTimeOffset At, bool Deadline)> _times = [];
    private KitButton _markAll = null!;
    private KitButton _clear = null!;
    private EmptyState _empty = null!;
    private Label _nothing = null!;
    /// <summary>
    /// The current category filter; null shows every category.
    /// </summary>
    private NotificationCategory? _filter;
    /// <summary>
    /// The earliest moment any relative label needs rewriting; MaxValue means nothing is pending.
    /// </summary>
    private DateTimeOffset _nextRefresh = DateTimeOffset.MaxValue;

    private NotificationCenter Centre => Shell.Host.Notices.Centre;
    /// <summary>The category the list is shown for; <c>null</c> for all of it.</summary>
    public NotificationCategory? Filter => _filter;
    /// <summary>Every row the panel rendered: <c>N{id}</c> keyed, in the order shown.</summary>
    public IReadOnlyList<NotificationRow> Rows =>
        [.. _list.GetChildren().OfType<VBoxContainer>()
            .SelectMany(day => day.GetChildren().OfType<NotificationRow>())];
    /// <summary>The category filter: one toggle chip per one that has anything.</summary>
    public IReadOnlyList<Button> Chips => [.. _filters.GetChildren().OfType<Button>()];
    /// <summary>Marks every visible row read.</summary>
    public KitButton MarkAllButton => _markAll;
    /// <summary>Empties the visible list.</summary>
    public KitButton ClearButton => _clear;

    /// <summary>Scopes the list to one category; <c>null</c> shows all of it.</summary>
    public void ShowCategory(NotificationCategory? category)
    {
        // Takes any value; Render falls back to null if the centre has no such category.
        _filter = category;
        Render();
    }

    protected override void Compose()
    {
        // The subtitle shows the unread count only when it is above zero; otherwise it returns
        // null.
        SetHeading(() => L.Panels.Notifications.Title, () =>
        {
            var unread = Centre.Unread;
            return unread > 0 ? L.Notifications.Unread(unread) : null;
        });

        var tools = new VBoxContainer
        {
            Name = "Tools", ThemeTypeVariation = Variations.GapSm,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _filters.ThemeTypeVariation = Variations.FlowGap;
        _filters.MouseFilter = MouseFilterEnum.Pass;
        tools.AddChild(_filters);
        var actions = new HFlowContainer
        {
            Name = "Actions", ThemeTypeVariation = Variations.FlowGap,
            Alignment = FlowContainer.AlignmentMode.End, MouseFilter = MouseFilterEnum.Pass,
        };
        _markAll = new KitButton(ButtonKind.Ghost, () => L.Notifications.MarkAllRead,
            Icon.Check)
        {
            Name = "MarkAllRead", Small = true, SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // Both actions are scoped to the current filter, so with a null filter they act on every
        // category.
        _markAll.Pressed += () => Centre.MarkAllRead(_filter);
        actions.AddChild(_markAll);
        _clear = new KitButton(ButtonKind.Ghost, () => L.Notifications.Clear, Icon.Close)
        {
            Name = "Clear", Small = true, SizeFlagsVertical = SizeFlags.ShrinkBegin,
            Hint = () => L.Notifications.ClearHint,
        };
        _clear.Pressed += () => Centre.Clear(_filter);
        actions.AddChild(_clear);
        tools.AddChild(actions);
        Body.AddChild(tools);

        _empty = new EmptyState();
        _empty.Build(Shell, Icon.Bell,
            () => L.Panels.Notifications.EmptyTitle,
            () => L.Panels.Notifications.EmptyBody);
        Body.AddChild(_empty);

        _nothing = KitText.Make(TextStyle.Caption, () => L.Notifications.NothingHere);
        _nothing.Name = "NothingHere";
        _nothing.ThemeTypeVariation = Variations.TextHint;
        Body.AddChild(_nothing);

        _list.ThemeTypeVariation = Variations.GapMd;
        _list.MouseFilter = MouseFilterEnum.Pass;
        Body.AddChild(_list);

        // Ties Render to the centre's Changed event through NodeBindings, then draws the first
        // state.
        NodeBindings.Bind(this,
            subscribe: () => Centre.Changed += Render,
            unsubscribe: () => Centre.Changed -= Render);
        Render();
    }

    protected override void OnLocaleChanged()
    {
        _filters.AccessibilityName = Shell.Text(L.Notifications.Filters);
        // Skips the re-render when Compose has not yet created the controls.
        if (_empty is not null) Render();
    }

    /// <summary>
    /// Polls server time every frame but rewrites labels only once _nextRefresh is reached.
    /// </summary>
    public override void _Process(double delta)
    {
        var now = Shell.Host.ServerTime.GetUtcNow();
        if (now >= _nextRefresh) WriteTimes(now);
    }

    private void Render()
    {
        var centre = Centre;
        // A filter whose category the centre no longer lists falls back to showing everything.
        if (_filter is { } current && !centre.Categories.Contains(current)) _filter = null;
        // Remembers the focused row's N{id} name, but only if the row is inside this panel. After
        // the rebuild, focus moves to the new row with the same name.
        var focused = GetViewport()?.GuiGetFocusOwner() as NotificationRow;
        var keep = focused is not null && IsAncestorOf(focused) ? focused.Name : default(StringName?);

        RenderChips(centre);
        foreach (Node child in _list.GetChildren())
        {
            // Detaching before QueueFree takes the old nodes out of the tree at once. Rows then no
            // longer sees them, and new nodes can reuse their names without being renamed.
            _list.RemoveChild(child);
            child.QueueFree();
        }

        // The old labels are being freed; the rows built below register fresh ones.
        _times.Clear();
        // The local calendar decides which day a row belongs to.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            Shell.Host.ServerTime.GetUtcNow(), Zone).DateTime);
        foreach (var group in centre.ByDay(Zone, _filter))
        {
            // Invariant yyyy-MM-dd naming keeps the group's node name the same in every locale.
            var day = new VBoxContainer
            {
                Name = group.Day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ThemeTypeVariation = Variations.GapXs, MouseFilter = MouseFilterEnum.Pass,
            };
            // The heading compares its day with "today", which is computed once per Render in the
            // local time zone.
            var heading = KitText.Make(TextStyle.Caption, () => NotificationCenter.DayTitle(group.Day, today));
            heading.Name = "Day";
            heading.Uppercase = true;
            day.AddChild(heading);
            foreach (var entry in group.Entries)
                day.AddChild(new NotificationRow(this, entry)
                    { Name = $"N{entry.Id}" });
            _list.AddChild(day);
        }

        var shown = centre.Shown(_filter);
        // The empty state covers a centre with no entries at all. "Nothing here" covers entries
        // that the filter hides entirely. Mark-all needs at least one unread shown entry, and
        // clear needs at least one shown entry.
        _empty.Visible = centre.Entries.Count == 0;
        _nothing.Visible = centre.Entries.Count > 0 && shown.Count == 0;
        _markAll.Visible = shown.Any(entry => !entry.Read);
        _clear.Visible = shown.Count > 0;
        RefreshHeading();
        // Writes all the new time labels and sets the next refresh moment.
        WriteTimes(Shell.Host.ServerTime.GetUtcNow());

        // The search is recursive because rows sit inside day groups. owned is false because rows
        // made in code have no owner, and an owned-only search would skip them.
        if (keep is not null && _list.FindChild((string)keep, recursive: true, owned: false)
            is Control kept) kept.GrabFocus();
    }

    private TimeZoneInfo Zone => Shell.Localizer.Dates.TimeZone;

    private void RenderChips(NotificationCenter centre)
    {
        foreach (Node child in _filters.GetChildren())
        {
            _filters.RemoveChild(child);
            child.QueueFree();
        }

        // A filter row with one chip in it is just noise.
        if (centre.Entries.Count == 0) return;
        Chip("All", () => L.Notifications.All, null);
        foreach (var category in centre.Categories)
            Chip(category.ToString(), () => NoticeRouting.Title(category), category);
    }

    private void Chip(string name, Func<Msg> text, NotificationCategory? category)
    {
        // Null equals null, so the "All" chip is the selected one when no filter is set.
        var selected = _filter == category;
        var chip = new Button
        {
            Name = name, ToggleMode = true, ButtonPressed = selected,
            FocusMode = FocusModeEnum.All, MouseDefaultCursorShape = CursorShape.PointingHand,
            ThemeTypeVariation = selected ? Variations.ButtonChipSelected : Variations.ButtonChip,
            Text = Shell.Text(text()),
        };
        // Deferred because ShowCategory re-renders and frees this very chip while its Pressed
        // signal is still being emitted.
        chip.Pressed += () => Callable.From(() => ShowCategory(category)).CallDeferred();
        _filters.AddChild(chip);
    }

    /// <summary>
    /// Rewrites every registered label and keeps the minimum of now plus each label's refresh
    /// interval. For example, intervals of 30 seconds and one hour set the next refresh to now plus
    /// 30 seconds. With no labels, the value stays MaxValue and _Process does nothing.
    /// </summary>
    private void WriteTimes(DateTimeOffset now)
    {
        _nextRefresh = DateTimeOffset.MaxValue;
        foreach (var (label, at, deadline) in _times)
        {
            var relative = TimeText.Relative(at, now);
            var text = Shell.Text(relative.Text);
            label.Text = deadline
                ? Shell.Text(L.Notifications.Deadline(text)) : text;
            var refresh = now + relative.Refresh;
            if (refresh < _nextRefresh) _nextRefresh = refresh;
        }
    }

    private void Open(CenterEntry entry)
    {
        // Navigates only when the centre returns a destination for the entry; a null result leaves
        // the panel as it is.
        if (Centre.Open(entry.Id) is { } destination) Shell.OpenAddress(destination);
    }
}
