using AlteTor.App;
using AlteTor.App.Companies;
using AlteTor.App.Notifications;
using AlteTor.App.Premium;
using AlteTor.App.Realtime;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.App.Updates;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;
using RealtimeStatus = AlteTor.Realtime.RealtimeStatus;

namespace AlteTor.Game.Shell;

// The bar along the window's foot, with its own top rule; a
// quiet glass surface. The server clocks sit here because a universe is
// governed by stardates while a bank is governed by 24:00 -
// ▸ `logic/shell/shell-foot-surfaces.md`. The connection indicator is
// `KitConnectionIndicator`, so connected, retrying and down each ride with
// a word, never a colour alone.
//
// The bell carries its own command and shows the unread count
// (`rules/shell/notifications.md`).

public partial class StatusBar : Control
{
    private readonly GlassSurface _surface = new();
    private readonly HBoxContainer _row = new();
    private readonly HBoxContainer _connection = new();
    private readonly HBoxContainer _clocks = new();

    // The second a clock last read. Reading it costs no query - the clocks are
    // pulled, not held on the universe - so the moment it changes is decided
    // here rather than derived in the model.
    private long _shownSecond = long.MinValue;
    private ShellContext? _shell;
    private UpdateBannerFold? _fold;
    private Effect? _follow;
    private Effect? _followCompany;

    // The edit menu's launcher - rebadged Settings now that it carries every
    // globe action - sits at the bar's leading edge
    // ('context/top-bar/top-bar-menu.md'). It opens the shell's popup, not one
    // of its own.
    public Button MenuButton { get; } = new();

    /// <summary>The foot's company chip: the company, or a prompt to found one.</summary>
    public KitButton CompanyChip { get; private set; } = null!;

    /// <summary>The chip that owns the paid plan. It hides on the free plan.</summary>
    public KitButton PlanBadge { get; private set; } = null!;
    public KitConnectionIndicator Connection { get; private set; } = null!;
    public Label RetryIn { get; private set; } = null!;

    /// <summary>Retry at once. The countdown after it reads 0s and the attempt counter advances.</summary>
    public KitButton RetryNowButton { get; private set; } = null!;
    public Label UniverseClock { get; private set; } = null!;
    public Label RealClock { get; private set; } = null!;

    /// <summary>Appears only once a banner has been minimised; it reopens it.</summary>
    public KitButton UpdateIndicator { get; private set; } = null!;

    /// <summary>Opens a prepared report. Shown only where a build can take one.</summary>
    public KitButton FeedbackButton { get; private set; } = null!;

    /// <summary>The bell. It opens the notifications panel.</summary>
    public Button Bell { get; } = new();
    public KitBadge Unread { get; private set; } = null!;
    public KitTag ChannelTag { get; private set; } = null!;

    // Opens the menu at the bar's leading edge. `openMenu` is the shell's popup;
    // the launcher's caption is bound here.
    public void Build(ShellContext shell, Action<Vector2> openMenu, UpdateBannerFold fold)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(openMenu);
        ArgumentNullException.ThrowIfNull(fold);
        _shell = shell;
        _fold = fold;
        Name = "StatusBar";

        // The bar sits on a container flush to the window's foot corners -
        // Root hands the foot its full width, the same contract the top bar
        // lives under. The sheet is the container's own panel
        // (`shell-foot-surfaces.md`), so the two bars never drift.
        MouseFilter = MouseFilterEnum.Stop;
        _surface.Layer = SurfaceLayer.DockZone;
        _surface.Cut = Corners.None;
        _surface.SetAnchorsPreset(LayoutPreset.FullRect);
        // Children draw in the order they are added: the surface at the back, the rule over it,
        // then the row on top.
        AddChild(_surface);
        // Ignore lets the rule sit over the row's top edge without taking its clicks.
        var rule = new ColorRect { Color = GamePalette.LineStrong, MouseFilter = MouseFilterEnum.Ignore };
        rule.SetAnchorsPreset(LayoutPreset.TopWide);
        // With TopWide anchors and zero top offset, this makes a one-pixel line across the top
        // edge.
        rule.OffsetBottom = 1;
        AddChild(rule);

        _row.SetAnchorsPreset(LayoutPreset.FullRect);
        _row.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_row);

        // The edit menu's launcher - the same ButtonChip its siblings carry, so it
        // reads as one of the bar's actions rather than a control spliced into it.
        MenuButton.Name = "Menu";
        MenuButton.ThemeTypeVariation = Variations.ButtonChip;
        MenuButton.Icon = Icons.Get(Icon.Settings, 16);
        MenuButton.MouseDefaultCursorShape = CursorShape.PointingHand;
        MenuButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        NodeBindings.BindText(MenuButton, shell.Localizer,
            () => shell.IsMain ? L.Shell.Menu : L.Window.Menu);
        // The position is read at press time, so the menu follows the button wherever layout has
        // moved it.
        MenuButton.Pressed += () => openMenu(MenuButton.GetScreenPosition());
        _row.AddChild(MenuButton);

        BuildCompany();

        // The plan badge belongs to the main window: the paid plan governs the
        // whole shell, satellites included, so a satellite asking for it too
        // would echo the chip five times over.
        if (shell.IsMain) BuildPlanBadge();
        Separate();
        BuildConnection();
        Separate();
        BuildClocks();
        Separate();

        // Every foot element is ShrinkCenter; the note takes
        // the row's leftover width.
        var note = new Label
        {
            Name = "Note",
            ThemeTypeVariation = Variations.TextLabel,
            VerticalAlignment = VerticalAlignment.Center,
            // No padding overrides: a label carries no background or border in
            // this theme, so Godot asserts on a non-zero padding.
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        note.AddThemeColorOverride("font_color", GamePalette.TextMuted);
        NodeBindings.BindText(note, shell.Localizer, () => L.Shell.PreviewBuild);
        _row.AddChild(note);

        // The same file's other seam: a live download reopens its panel on
        // request, never unprompted (update-installation.md §4). It hides while
        // the banner is showing - the banner is already that seam then.
        UpdateIndicator = new KitButton(ButtonKind.Ghost,
            IndicatorText,
            Icon.History)
        {
            Name = "UpdateIndicator",
            Small = true,
            Visible = false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Hint = () => L.StatusBar.UpdateHint,
        };
        UpdateIndicator.Pressed += _fold.Expand;
        _row.AddChild(UpdateIndicator);

        // The chip asks for feedback on a preview build and on
        // nothing else. Opens the same drafting window the Help menu owns.
        var channel = BuildChannel.Beta;
        // Without this the button is never created and FeedbackButton stays unassigned.
        if (StatusLine.AsksForFeedback(channel))
        {
            // The shorter, action-first phrasing. The chip text
            // is tied to its tooltip, which names the same action.
            FeedbackButton = new KitButton(ButtonKind.Secondary, () => L.StatusBar.Feedback)
            {
                Name = "Feedback",
                Small = true,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                Hint = () => UiText.Verbatim(shell.WithKeys(shell.Text(L.StatusBar.FeedbackHint),
                    ShellAction.SendFeedback)),
            };
            FeedbackButton.Pressed += () => shell.Run(ShellAction.SendFeedback);
            _row.AddChild(FeedbackButton);
        }

        BuildBell();

        // The build tag belongs to the main window only: a
        // satellite is the main window's instrument, not a second vehicle.
        if (shell.IsMain) BuildVersion(shell, channel);

        // The bar reads the same bond on every platform.
        ApplySpacing();

        // An optional banner may be minimised; the indicator
        // reappears exactly when it is gone, and the arrow is the way back.
        NodeBindings.Bind(this, () => fold.Changed += ShowUpdate, () => fold.Changed -= ShowUpdate);
        // The effect handle is disposed when the binding ends, so the connection is no longer
        // followed once the node is unbound.
        NodeBindings.Bind(this, () => _follow = shell.Host.Reactor.Effect(FollowConnection), () =>
        {
            _follow?.Dispose();
            _follow = null;
        });
        // A locale change re-forms the countdown and clock strings at once, rather than on the
        // next second tick.
        NodeBindings.Bind(this, () => shell.Localizer.LocaleChanged += Refresh, () => shell.Localizer.LocaleChanged -= Refresh);
        NodeBindings.Bind(this, () => shell.Host.ThemeChanged += ApplySpacing, () => shell.Host.ThemeChanged -= ApplySpacing);
        // Sets the starting state, because Changed only reports later changes.
        ShowUpdate();
    }

    // The build's release channel and version tag.
    private void BuildVersion(ShellContext shell, BuildChannel channel)
    {
        Separate();
        var version = new Label
        {
            Name = "Version",
            ThemeTypeVariation = Variations.TextCaption,
            VerticalAlignment = VerticalAlignment.Center,
            Uppercase = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        NodeBindings.BindText(version, shell.Localizer, () => L.App.Version("0.5.4"));
        _row.AddChild(version);
        // The tag is added only when the channel has one; otherwise ChannelTag is never assigned.
        if (StatusLine.ChannelTag(channel) is { } tag)
        {
            ChannelTag = new KitTag(() => tag) { Name = "Channel", Uppercase = true };
            _row.AddChild(ChannelTag);
        }
    }

    // The one recurring timer this shell keeps: the
    // server-derived clocks advance on wall time, not on a command, and no
    // realtime stream ships server time (realtime-notification-contract.md §2).
    // The tick reads the clock, never the network, so it never rechecks
    // staleness (server-clock.md §5): and it redraws nothing while the
    // rounded second is unchanged. The connection countdown rides the same
    // pass - it is a derived read, one second deal, no query behind it.
    public override void _Process(double delta)
    {
        // Runs every frame, but the work below happens once per Unix second. The first frame
        // always refreshes because _shownSecond starts at long.MinValue, which no real second can
        // equal.
        var second = TimeProvider.System.GetUtcNow().ToUnixTimeSeconds();
        if (second == _shownSecond) return;
        _shownSecond = second;
        Refresh();
    }

    public void Refresh()
    {
        // _Process and the locale event can reach Refresh, and _Process runs as soon as the node
        // is in the tree, so this returns quietly until Build has set the context.
        if (_shell is null) return;
        ShowRetry();
        ShowClocks();
    }

    // The status bar shows only when objectively valid information belongs in it
    // (the company chip's rule). On the free plan the chip is
    // gone, not empty; the separator sheds with it.
    private void BuildPlanBadge()
    {
        PremiumAccount premium = _shell!.Host.Premium;
        // The separator starts hidden and is toggled with the badge, so the free plan leaves no
        // stray rule.
        var separator = new VSeparator { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _row.AddChild(separator);
        // Empty until the effect below gives it the badge's text.
        PlanBadge = new KitButton(ButtonKind.Ghost, () => default, Icon.Star)
        {
            Name = "PlanBadge",
            Small = true,
            Visible = false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Hint = () => L.Premium.Badge.Hint,
        };
        PlanBadge.Pressed += () => _shell.Layout.Open(PanelAddress.Create("premium"));
        _row.AddChild(PlanBadge);

        // Local to this build; it is disposed and cleared when the binding ends.
        Effect? follow = null;
        NodeBindings.Bind(this, () => follow = _shell.Host.Reactor.Effect(() =>
        {
            PremiumBadge? badge = premium.Badge.Value;
            bool shown = badge is not null;
            PlanBadge.Visible = shown;
            separator.Visible = shown;
            // The lambda captures this run's badge. Each effect run assigns a fresh label, and a
            // null badge gives the default text, which stays hidden anyway.
            PlanBadge.Label = () => badge is null ? default(UiText) : PremiumTexts.Badge(badge);
        }), () => { follow?.Dispose(); follow = null; });
    }

    // The bell. The badge shows only while unread: a settled bell
    // carries no mark (`ellipsis-overflow.md` §2 - no decorative marks at rest).
    private void BuildBell()
    {
        NotificationCenter centre = _shell!.Host.Notices.Centre;
        Bell.Name = "Notifications";
        Bell.ThemeTypeVariation = Variations.ButtonIcon;
        Bell.Icon = Icons.Get(Icon.Bell, 16);
        Bell.IconAlignment = HorizontalAlignment.Center;
        Bell.FocusMode = FocusModeEnum.All;
        Bell.MouseDefaultCursorShape = CursorShape.PointingHand;
        Bell.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // A floor of 24 by 24 keeps an icon-only button a usable target.
        Bell.CustomMinimumSize = new Vector2(24, 24);
        Bell.Pressed += () => _shell.Layout.Open(PanelAddress.Create("notifications"));

        var cluster = new HBoxContainer
        {
            Name = "Bell",
            ThemeTypeVariation = Variations.GapXs,
            MouseFilter = MouseFilterEnum.Pass,
        };
        cluster.AddChild(Bell);
        // The count is read lazily through the lambda, so Refresh picks up the current number.
        Unread = KitBadge.Count(() => centre.Unread);
        Unread.Name = "Unread";
        cluster.AddChild(Unread);
        _row.AddChild(cluster);

        // The tooltip reads the count when it opens, so the then-current count
        // is what it shows.
        KitTooltip.Set(Bell, () => L.Notifications.Bell(centre.Unread));

        void Update()
        {
            int unread = centre.Unread;
            // Hidden at zero; a refresh still runs so the count is current when it reappears.
            Unread.Visible = unread > 0;
            Unread.Refresh();
            // The accessible name carries the count and is rebuilt on locale changes too, since it
            // is a formed string rather than a bound one.
            Bell.AccessibilityName = _shell.Text(L.Notifications.Bell(unread));
        }

        // Sets the badge and accessible name for the current count, because Changed only fires on
        // later changes.
        Update();
        NodeBindings.Bind(this,
            () => centre.Changed += Update,
            () => centre.Changed -= Update);
        NodeBindings.Bind(this,
            () => _shell.Localizer.LocaleChanged += Update,
            () => _shell.Localizer.LocaleChanged -= Update);
    }

    // The company name and live share price, at rest. Opens
    // the Company task; hides on a dev chapter, where there is no company.
    private void BuildCompany()
    {
        CompanyChip = new KitButton(ButtonKind.Ghost, CompanyText)
        {
            Name = "Company",
            Small = true,
            Visible = false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Hint = CompanyHint,
        };
        CompanyChip.Pressed += () => _shell!.Layout.Open(
            PanelAddress.Create(_shell.Host.Company.View.Value.None ? "company.new" : "company"));
        _row.AddChild(CompanyChip);

        NodeBindings.Bind(this,
            () => _followCompany = _shell!.Host.Reactor.Effect(FollowCompany),
            () =>
            {
                _followCompany?.Dispose();
                _followCompany = null;
            });
    }

    private void FollowCompany()
    {
        CompanyView view = _shell!.Host.Company.View.Value;
        // Shown only outside admin mode, and only when the view has a company or reports None (the
        // founding prompt). A view with neither keeps the chip hidden.
        CompanyChip.Visible = !_shell.Host.Admin.Active.Value && (view.Company is not null || view.None);
        // The same methods are reassigned so the chip re-reads text and hint after a view change.
        CompanyChip.Label = CompanyText;
        CompanyChip.Hint = CompanyHint;
    }

    private UiText CompanyText()
    {
        var company = _shell!.Host.Company.View.Value.Company;
        return company is null ? L.StatusBar.FoundCompany : UiText.Verbatim(company.Ticker);
    }

    private UiText CompanyHint()
    {
        var company = _shell!.Host.Company.View.Value.Company;
        return company is null
            ? L.StatusBar.FoundCompanyHint
            : L.StatusBar.CompanyHint(company.Name, company.Ticker);
    }

    private void BuildConnection()
    {
        _connection.Name = "Connection";
        _connection.MouseFilter = MouseFilterEnum.Pass;
        _row.AddChild(_connection);

        // Starts as Connecting until the follow effect writes the real status.
        Connection = new KitConnectionIndicator(RealtimeStatus.Connecting)
        {
            Name = "Indicator",
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _connection.AddChild(Connection);

        RetryIn = new Label
        {
            Name = "RetryIn",
            ThemeTypeVariation = Variations.TextLabel,
            VerticalAlignment = VerticalAlignment.Center,
            Visible = false,
            MouseFilter = MouseFilterEnum.Pass,
        };
        RetryIn.AddThemeColorOverride("font_color", GamePalette.TextMuted);
        _connection.AddChild(RetryIn);

        RetryNowButton = new KitButton(ButtonKind.Secondary,
            () => L.StatusBar.RetryNow)
        {
            Name = "RetryNow",
            Small = true,
            Visible = false,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        RetryNowButton.Pressed += () =>
        {
            _shell!.Host.Online.Realtime.RetryNow();
            // Redraws the countdown at once instead of waiting for the next second boundary in
            // _Process.
            Refresh();
        };
        _connection.AddChild(RetryNowButton);
    }

    private void BuildClocks()
    {
        _clocks.Name = "Clocks";
        _clocks.MouseFilter = MouseFilterEnum.Pass;
        _row.AddChild(_clocks);

        // The in-universe clock at its readable `Clock.Display` - numeric
        // stardate with a shared Earth-style calendar (locales.md §14 row 12).
        UniverseClock = ClockLabel("Universe");
        KitTooltip.Set(UniverseClock, () => StatusLine.UniverseHint(_shell!.Host.UniverseClock, _shell.Localizer));

        // The wall clock.
        RealClock = ClockLabel("Real");
        KitTooltip.Set(RealClock, () => StatusLine.RealHint(_shell!.Host.ServerClock.Now, _shell.Localizer));
    }

    private Label ClockLabel(string name)
    {
        var label = new Label
        {
            Name = name,
            ThemeTypeVariation = Variations.TextLabel,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _clocks.AddChild(label);
        return label;
    }

    // A vertical rule between the row's groups.
    private void Separate() =>
        _row.AddChild(new VSeparator { MouseFilter = MouseFilterEnum.Ignore });

    // The foot's one inset, server clocks included. The gap
    // between clock readouts is interface scale, so it follows the theme.
    private void ApplySpacing()
    {
        ThemeSpec spec = _shell!.Spec;
        _row.OffsetLeft = spec.Space(4);
        // The row fills the rect, so a negative right offset pulls its right edge inward.
        _row.OffsetRight = -spec.Space(8);
        _row.AddThemeConstantOverride("separation", spec.Space(8));
        _connection.AddThemeConstantOverride("separation", spec.Space(4));
        _clocks.AddThemeConstantOverride("separation", spec.Space(12));
    }

    // The indicator and the countdown ride the connection's state changes;
    // the per-second part of the countdown is the node's _Process.
    private void FollowConnection()
    {
        // The status is written before ShowRetry runs, because ShowRetry reads Connection.Status
        // rather than the channel. In the per-second path it sees the last status this effect
        // wrote.
        Connection.Status = _shell!.Host.Online.Realtime.Status.Value;
        ShowRetry();
    }

    // A countdown only while the wire is not connected.
    private void ShowRetry()
    {
        RealtimeChannel realtime = _shell!.Host.Online.Realtime;
        int? seconds = Connection.Status == RealtimeStatus.Connected
            ? null
            : StatusLine.RetrySeconds(realtime.NextAttemptAt, TimeProvider.System.GetUtcNow());
        RetryIn.Visible = seconds is not null;
        RetryNowButton.Visible = seconds is not null;
        // Text is written only while visible. When the countdown hides, its last text is left in
        // place unseen.
        if (seconds is { } value) SetText(RetryIn, _shell.Text(L.StatusBar.RetryIn(value)));
    }

    // The readable text for each clock. Stardates and epoch days derive - the
    // real clock unit is never persisted. The clocks only
    // move once a second, so the strings are formed there.
    private void ShowClocks()
    {
        SetText(UniverseClock, _shell!.Text(StatusLine.UniverseText(_shell.Host.UniverseClock, _shell.Localizer)));
        SetText(RealClock, _shell.Text(L.StatusBar.Real(_shell.Host.ServerClock.Now)));
    }

    // A re-assignment redraws whether or not the text moved, so the no case a
    // rounded clock hits every second is guarded here.
    private static void SetText(Label label, string text)
    {
        // Reassigning Text redraws even when it is equal, and a clock that has not moved hits this
        // case every second.
        if (label.Text != text) label.Text = text;
    }

    // The indicator rides every banner state; hiding it while it holds focus
    // hands the focus to the menu button.
    private void ShowUpdate()
    {
        // Set in Build, and ShowUpdate is only wired from there.
        var fold = _fold!;
        bool shown = fold.ShowsIndicator;
        // Focus moves to the menu button before the indicator hides, because a control that is
        // hidden loses focus and keyboard focus would otherwise leave the bar.
        if (!shown && UpdateIndicator.HasFocus()) MenuButton.GrabFocus();
        UpdateIndicator.Visible = shown;
        // The label is reassigned only when shown; a hidden indicator keeps its old text.
        if (shown) UpdateIndicator.Label = IndicatorText;
    }

    private UiText IndicatorText()
    {
        var banner = _fold!.Banner;
        // With no banner the indicator has nothing to name, so the text is empty.
        return banner is null ? default(UiText) : banner.Indicator;
    }
}
