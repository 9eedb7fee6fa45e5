using AlteTor.App.Selection;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Domain;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;
using System;
using System.Globalization;
using System.Text.Json;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// The shell of every panel (design system §3.4, §8.1): a heading (§4.3), the local/linked mark (§8.2),
/// the *!* button opening «Об окне» (§7.3), then a rule and the panel's own
/// <see cref="Body"/> inside a scroll container. Godot holds the nodes, the language and the lifetime;
/// readings and records come from the application layer through the adapters.
/// </summary>
public abstract partial class PanelView : Control
{
    /// <summary>
    /// A restore keeps retrying for this many seconds of the UI clock; a restore asked for at 10.0
    /// s stays pending until 12.0 s.
    /// </summary>
    private const double ScrollWaitSeconds = 2;

    private readonly ScrollContainer _scroll = new() { Name = "Scroll" };
    private readonly Label _heading = new();
    // Derived layout context for shell-local sections; not part of panel-managed identity.
    private readonly Label _subtitle = new();
    private readonly Button _about = new();
    private Func<Msg>? _headingMessage;
    private Func<Msg?>? _subtitleMessage;
    private int? _pendingScroll;
    private double _pendingUntil;
    private Label? _notApplicable;
    private EntityRef? _keptAgainst;

    /// <remarks>
    /// Creates the panel's own content into <see cref="Body"/>; <see cref="Build"/> calls it once, after the heading, the
    /// buttons and the rule are in place (design system §3.4, §10.2).
    /// </remarks>
    protected abstract void Compose();

    /// <summary>The context hand-in that built the panel. Filled by <see cref="Build"/>.</summary>
    protected ShellContext Shell { get; private set; } = null!;

    /// <summary>The panel the user sees, as assigned and restored by the workspace layout.</summary>
    protected Tab Tab { get; private set; } = null!;

    /// <summary>The panel's own content (data-flow §2.5). Sits inside the scroll container.</summary>
    protected VBoxContainer Body { get; } = new();

    /// <summary>The heading line as it currently reads. A test reader (design system §18.1); empty until <see cref="Build"/> runs.</summary>
    public string HeadingText => _heading.Text;

    /// <summary>The panel's link mark (design system §8.2); <c>null</c> when the panel kind is not linkable.</summary>
    public LinkChip? LinkMark { get; private set; }

    /// <summary>The "Show on stage" affordance of a panel over an object; <c>null</c> in a panel not about one. A test reader (design system
    /// §12.2, §18.1); pressing it reaches the scene only through the Game composition.</summary>
    public Button? ShowOnStageButton { get; private set; }

    /// <summary>The selection that left this panel's choice unused (design system §8.2): the line under the heading says so (§3.4). Local to
    /// the runtime like the rest of the panel's memory (data-flow §2.4, §6.2), so a restore forgets it.</summary>
    public EntityRef? NotApplicable => _keptAgainst;

    /// <summary>The panel's link group: the link group of its tab's group (design system §9.5). <see cref="LinkGroup.None"/> while the tab is
    /// not placed (data-flow §2.6).</summary>
    public LinkGroup Link => Shell.Layout.GroupOf(Tab.Id)?.LinkGroup ?? LinkGroup.None;

    /// <summary>Whether Esc takes something back from this panel (design system §17) — an unfinished selection (§3.9); anything the panel keeps and the
    /// shell passes the key to is answered with the panel's reply. A test reader (design system §18.1); <see cref="Escape"/> does the taking back.</summary>
    public virtual bool CanEscape => false;

    /// <summary>Takes something back when the panel is open on its sidebar — an unfinished selection (design system §3.9, §17) — the reader and
    /// the focus are undisturbed around it.</summary>
    public virtual void Escape()
    {
    }

    /// <summary>Drops whatever the panel has not sent yet. The default sends nothing; panels that publish override it.</summary>
    public virtual void DiscardUnsent()
    {
    }

    /// <summary>Fills the panel: the heading line (design system §4.3), the <c>*!*</c> button (design system §7.3), the rule and then the
    /// panel's own content, which the base's <see cref="Compose"/> creates into <see cref="Body"/>. Any structure other than this is
    /// executable only here, in any panel (design system §3.4, §10.2).</summary>
    public void Build(ShellContext shell, Tab tab)
    {
        // Both are set first because Link, Translate, Compose and the tooltips all read them.
        Shell = shell;
        Tab = tab;
        // The panel passes its clicks on to the main shell around it.
        MouseFilter = MouseFilterEnum.Pass;
        ThemeSpec s = shell.Spec;

        // The frame's inner edge (design system §4.2): 16 dp to the frame's content edge, 12 on top, measured in dp like the rest
        // of the text sizes (design system §4.1).
        MarginContainer margin = new()
        {
            Name = "Margin",
            MouseFilter = MouseFilterEnum.Pass,
        };
        margin.SetAnchorsPreset(LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", s.Space(16));
        margin.AddThemeConstantOverride("margin_right", s.Space(16));
        margin.AddThemeConstantOverride("margin_top", s.Space(12));
        margin.AddThemeConstantOverride("margin_bottom", s.Space(16));
        AddChild(margin);

        VBoxContainer column = new()
        {
            Name = "Column",
            MouseFilter = MouseFilterEnum.Pass,
        };
        column.AddThemeConstantOverride("separation", s.Space(12));
        margin.AddChild(column);

        HBoxContainer header = new()
        {
            Name = "Header",
            MouseFilter = MouseFilterEnum.Pass,
        };
        header.AddThemeConstantOverride("separation", s.Space(8));
        column.AddChild(header);

        VBoxContainer titles = new()
        {
            Name = "Titles",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        titles.AddThemeConstantOverride("separation", 0);
        header.AddChild(titles);

        _heading.ThemeTypeVariation = Variations.TextHeading;
        // Long headings are trimmed with an ellipsis rather than pushing the header buttons out of
        // the panel.
        _heading.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _heading.ClipText = true;
        titles.AddChild(_heading);

        _subtitle.ThemeTypeVariation = Variations.TextLabel;
        _subtitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _subtitle.ClipText = true;
        titles.AddChild(_subtitle);

        // "Show on stage" (design system §12.2): the panel's object, framed by the shell's own operation. A panel over nothing (a list, a
        // catalog, a dialog) publishes nothing.
        EntityRef? showing = PanelCatalog.EntityOf(tab.Address);
        if (showing is { } entity)
        {
            ShowOnStageButton = new Button
            {
                Name = "ShowOnStage",
                ThemeTypeVariation = Variations.ButtonIcon,
                // The capture frame (design system §16.3); text on a button breaks horizontal scaling (design system §5.2)
                Icon = Icons.Get(Icon.Frame, 16),
                IconAlignment = HorizontalAlignment.Center,
                CustomMinimumSize = new Vector2(28.0f, 28.0f),
                SizeFlagsVertical = SizeFlags.ShrinkBegin,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                FocusMode = FocusModeEnum.All,
                // Only an object the stage has built has anything to frame, so the affordance is disabled on any other (design system §12.1).
                Disabled = shell.Stage.ObjectOf(entity) == null,
            };
            // The entity is captured at build; a later TryNavigate does not change what this
            // button frames.
            ShowOnStageButton.Pressed += () => Shell.ShowOnStage(entity);
            header.AddChild(ShowOnStageButton);
        }

        // The link button stays a panel property of real panel types and vanishes from the header with none (design system §8.2).
        if (PanelCatalog.Follows(tab.Address).Linkable)
        {
            LinkMark = new LinkChip();
            // The chip reads the group through a getter, so it always sees the tab's current
            // group. Choosing a group changes it for the tab's whole layout group, not just this
            // panel.
            LinkMark.Build(shell, () => Link, SetLink, stage: false);
            LinkMark.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            header.AddChild(LinkMark);
        }

        // The panel's description (design system §7.3) — one button for every panel, added in this one place.
        _about.ThemeTypeVariation = Variations.ButtonIcon;
        _about.Icon = Icons.Get(Icon.Help, 16);
        _about.IconAlignment = HorizontalAlignment.Center;
        _about.CustomMinimumSize = new Vector2(28.0f, 28.0f);
        _about.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _about.MouseDefaultCursorShape = CursorShape.PointingHand;
        _about.FocusMode = FocusModeEnum.All;
        header.AddChild(_about);

        column.AddChild(new HSeparator { Name = "Rule" });

        if (LinkMark != null)
        {
            _notApplicable = new Label
            {
                Name = "NotApplicable",
                ThemeTypeVariation = Variations.TextTag,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                ClipText = true,
                Visible = false,
                MouseFilter = MouseFilterEnum.Pass,
            };
            _notApplicable.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
            column.AddChild(_notApplicable);
        }

        _scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        // With no horizontal scroll, the body is held to the panel's width, so wrapping labels
        // wrap instead of widening it.
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.MouseFilter = MouseFilterEnum.Pass;
        column.AddChild(_scroll);

        Body.Name = "Body";
        Body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Body.SizeFlagsVertical = SizeFlags.ExpandFill;
        Body.AddThemeConstantOverride("separation", s.Space(12));
        Body.MouseFilter = MouseFilterEnum.Pass;
        _scroll.AddChild(Body);

        // The panel's own content (data-flow §2.5). A panel with a link mark also checks the selection already on its link group:
        // one it cannot follow is kept as the "not applicable" reason.
        Compose();
        if (LinkMark != null)
        {
            FollowChoice choice = LinkFollow.For(tab.Address, shell.Host.Selection.Of(Link));
            // Only a Keep choice leaves a reason; any other choice means the panel follows, and
            // the mark stays off.
            _keptAgainst = (choice as FollowChoice.Keep)?.Selected;
        }

        // The window sections below the body follow the language too — the shell translates them, not a panel.
        Translate();
        NodeBindings.Bind(
            this,
            () => shell.Localizer.LocaleChanged += Translate,
            () => shell.Localizer.LocaleChanged -= Translate);

        // A restored position is recorded when the layout is config-serialized, so every scroll change must be
        // visible to the panel and not only to the scrollbar (data-flow §6.1). This also covers
        // drag-to-scroll, touch scroll, and keyboard scroll without storing UI objects in the core. The
        // pending guard keeps restore's own deferred/layout writes from dirtying the otherwise unchanged layout.
        VScrollBar bar = _scroll.GetVScrollBar();
        // A range change on the bar means content or size changed, so a pending restore gets
        // another try at reaching a position it could not reach before.
        bar.Changed += ApplyPendingScroll;
        bar.ValueChanged += _ =>
        {
            // While a restore is pending, its own intermediate writes must not record a state or
            // mark the layout changed.
            if (!WaitingToScroll())
            {
                StateChanged();
            }
        };

        // A saved state is offered once for this runtime panel. A state from an older or otherwise incompatible
        // panel schema follows the simple modernization rule: clear it and fall back to defaults.
        PanelState? state = tab.State;
        // A state that does not restore is dropped from the tab and reported, so the rejected copy
        // is not saved again.
        if (state != null && !RestoreState(state))
        {
            tab.State = null;
            shell.PanelStateReset();
        }

        // A linkable panel listens to its link group's deliveries and to layout changes that may move it to another group (design system §9.5).
        if (LinkMark != null)
        {
            NodeBindings.Bind(
                this,
                () => shell.Host.Selection.Delivered += OnDelivered,
                () => shell.Host.Selection.Delivered -= OnDelivered);
            NodeBindings.Bind(
                this,
                () => shell.Layout.Changed += OnLayoutChanged,
                () => shell.Layout.Changed -= OnLayoutChanged);
        }
    }

    /// <summary>The restorable state: the scroll position — the reader's place. A panel with more UI state overrides (data-flow §6.1).</summary>
    public virtual PanelState? CaptureState()
    {
        // A deferred first-time restore is still the saved intent. Live scroll readings are clamped naturally
        // before that restore has links and panel content, and must not overwrite the pending value.
        int scroll = WaitingToScroll() ? _pendingScroll!.Value : _scroll.ScrollVertical;
        // A panel at the top saves no state at all, so defaults and an unscrolled panel look the
        // same. Invariant formatting keeps digits plain whatever the locale, e.g. 340 becomes
        // {"stateVersion":1,"scroll":340}.
        return scroll > 0
            ? new PanelState(1, $$"""{"stateVersion":1,"scroll":{{scroll.ToString(CultureInfo.InvariantCulture)}}}""")
            : null;
    }

    /// <summary>Restores a captured position in this runtime (design system §6.1): a bad value brings the panel defaults instead of a crash.</summary>
    /// <returns>false when the state was not from this kind of panel — the caller falls back to defaults.</returns>
    public virtual bool RestoreState(PanelState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Only version 1 is understood; any other version falls back to defaults through the
        // caller.
        if (state.Version != 1)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(state.Json);
            // A missing, non-integer or negative scroll rejects the whole state rather than
            // guessing a position.
            if (!document.RootElement.TryGetProperty("scroll", out var scroll)
                || !scroll.TryGetInt32(out int value)
                || value < 0)
            {
                return false;
            }

            ScrollTo(value);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Records a change of the panel's state and refreshes the window's saved copy (data-flow §6.1); a panel calls this when its own content changes.</summary>
    protected void StateChanged()
    {
        // This may set null when the panel is back at the top, clearing the saved copy.
        Tab.State = CaptureState();

        // The layout snapshot is pulled rather than pushed on every small UI state change.
        Shell.Host.LayoutStateChanged();
    }

    /// <summary>Holds a restored position across the following layout passes before applying it (data-flow §6.1).</summary>
    protected void ScrollTo(int value)
    {
        // A second call replaces both the value and the deadline, so only the latest restore is
        // pursued.
        _pendingScroll = value;
        _pendingUntil = Shell.Host.UiClock.Seconds + ScrollWaitSeconds;
        // Deferred so the first attempt comes after the current frame's tree and layout changes
        // rather than inside Build.
        Callable.From(ApplyPendingScroll).CallDeferred();
    }

    /// <summary>Whether a restored position is still pursued: one is pending and its wait has not run out.</summary>
    private bool WaitingToScroll()
    {
        // Past the deadline the restore gives up, and the live position counts from then on.
        if (_pendingScroll is not null && Shell.Host.UiClock.Seconds > _pendingUntil)
        {
            _pendingScroll = null;
        }

        return _pendingScroll is not null;
    }

    private void ApplyPendingScroll()
    {
        if (!WaitingToScroll())
        {
            return;
        }

        int value = _pendingScroll!.Value;
        // The scroll container clamps the value to the current range. So a saved 600 on content
        // that only scrolls to 200 reads back as 200, and the value stays pending for a later
        // retry.
        _scroll.ScrollVertical = value;
        if (_scroll.ScrollVertical == value)
        {
            // The pending value is cleared only once the exact position sticks; until then,
            // captures and scroll events treat the saved value as the intent.
            _pendingScroll = null;
        }
    }

    /// <summary>A panel over an object publishes it on its panel's own link group (design system §9.5, data-flow §4.1).</summary>
    protected void ShareSelection(EntitySelection selection)
    {
        Shell.Host.Selection.Select(Link, selection, this);
    }

    /// <summary>
    /// What this panel does with the selection that arrived on its link group (data-flow §3.6, §3.8, §5). Does not fire for a delivery
    /// from this panel's own source (data-flow §3.6). Fires only for a linkable panel, after the base has set the "not applicable" mark
    /// (design system §8.2).
    /// </summary>
    protected virtual void OnSelectionDelivered(SelectionDelivery delivery)
    {
    }

    private void SetLink(LinkGroup link)
    {
        // A tab not placed in a group has no link group to change, so the choice is ignored.
        if (Shell.Layout.GroupOf(Tab.Id) is { } group)
        {
            Shell.Layout.SetLinkGroup(group.Id, link);
        }
    }

    /// <summary>A move of the tab's link group refreshes the link mark (data-flow §5): a panel freshly moved to a group must not keep
    /// showing the reason the previous one gave it.</summary>
    private void OnLayoutChanged(LayoutChange change)
    {
        // The mark is refreshed only when it shows a group other than the tab's current one;
        // layout changes that leave the group alone keep the current reason.
        if (change != default || LinkMark == null || LinkMark.Shown == Link)
        {
            return;
        }

        LinkMark.Refresh();

        // The selection the old group delivered no longer reaches this panel, so the mark reasons about nothing that is current.
        ShowNotApplicable(null);
    }

    /// <summary>A link group's selection was delivered in the runtime (data-flow §3.6); this panel's mark reflects whether its tab follows the
    /// linked panel (design system §8.1, §8.2), then the panel handles the delivery (data-flow §3.8).</summary>
    private void OnDelivered(SelectionDelivery delivery)
    {
        // Every linkable panel hears every group's deliveries; only its own group's are handled
        // here.
        if (delivery.Group != Link)
        {
            return;
        }

        // A panel's own delivery clears the mark and never reaches OnSelectionDelivered.
        if (delivery.Source == this)
        {
            // The member that selected reasons with its own selection (design system §13.1), never the delivered copy.
            ShowNotApplicable(null);
            return;
        }

        FollowChoice choice = LinkFollow.For(Tab.Address, delivery.Selection);
        // The mark is set before the override runs, so an override can already read NotApplicable.
        ShowNotApplicable((choice as FollowChoice.Keep)?.Selected);
        OnSelectionDelivered(delivery);
    }

    /// <summary>The "not applicable" mark on or off, with the kept object in its description (design system §8.2).</summary>
    private void ShowNotApplicable(EntityRef? selected)
    {
        // The kept selection is recorded even without a label, so NotApplicable and Translate stay
        // consistent.
        _keptAgainst = selected;
        if (_notApplicable == null)
        {
            return;
        }

        _notApplicable.Visible = selected != null;
        // Hidden text is emptied so a stale reason cannot show when the label is made visible
        // again.
        _notApplicable.Text = selected is { } kept
            ? Shell.Text(L.Link.NotApplicable(Shell.Text(LinkFollow.Describe(kept))))
            : "";
    }

    /// <summary>Declares the heading (design system §4.3) and, optionally, the greyed-out context line under it (design system §4.3) — each a message
    /// of the fixed catalog (design system §14), re-translated on a language change like the rest.</summary>
    protected void SetHeading(Func<Msg> heading, Func<Msg?>? subtitle = null)
    {
        _headingMessage = heading;
        _subtitleMessage = subtitle;
    }

    /// <summary>Takes this panel's <see cref="PanelAddress"/> to another one keeping its type — a panel may override; the base does
    /// nothing and answers false (design system §12.4, §9.4).</summary>
    public virtual bool TryNavigate(PanelAddress address)
    {
        return false;
    }

    /// <summary>A panel's own words after a language change (design system §14); the heading and the
    /// tooltips are the shell's own to re-set.</summary>
    protected virtual void OnLocaleChanged()
    {
    }

    /// <summary>
    /// A note in the panel: a framed, secondary-coloured text line (design system §10.8), standing where the content
    /// would. The shell says why something is unavailable rather than the button vanishing (design system §3.4).
    /// </summary>
    protected PanelContainer Note(Func<Msg> text)
    {
        PanelContainer frame = new() { MouseFilter = MouseFilterEnum.Pass };
        frame.AddThemeStyleboxOverride("panel", ThemeFactory.Box(
            GamePalette.WithAlpha(GamePalette.Info, 0.06f),
            GamePalette.WithAlpha(GamePalette.Info, 0.35f),
            1,
            8,
            Shell.Spec.Space(12),
            Shell.Spec.Space(8)));

        Label body = Text(text, Variations.TextLabel, wrap: true);
        body.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        frame.AddChild(body);
        return frame;
    }

    /// <summary>A label over a fixed catalog message (design system §14), re-translated on a language change; wrapping is the panel's own
    /// call where the text must keep the panel as narrow as anything else in it (design system §15.6).</summary>
    protected Label Text(Func<Msg> message, StringName variation, bool wrap = false, bool center = false)
    {
        Label label = new() { ThemeTypeVariation = variation, AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off, MouseFilter = MouseFilterEnum.Pass };
        if (center) label.HorizontalAlignment = HorizontalAlignment.Center;
        NodeBindings.BindText(label, Shell.Localizer, message);
        return label;
    }

    /// <summary>A button with a fixed-catalog label (design system §14), re-translated on a language change.</summary>
    protected Button ActionButton(Func<Msg> message, StringName variation, Action pressed, Icon? icon = null)
    {
        // A null variation falls back to the default button theme rather than failing.
        Button button = new()
        {
            ThemeTypeVariation = variation ?? "",
            CustomMinimumSize = new Vector2(0, Shell.Spec.ControlHeight),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        if (icon is { } glyph)
        {
            button.Icon = Icons.Get(glyph, 16);
        }

        NodeBindings.BindText(button, Shell.Localizer, message);
        button.Pressed += pressed;
        return button;
    }

    /// <summary>The panel's words: its heading line (design system §4.3) and every shell-provided element's tooltip (data-flow §5.6), in the current
    /// language; at build and again on a language change.</summary>
    private void Translate()
    {
        PanelKind kind = PanelCatalog.KindOf(Tab.Address);
        RefreshHeading();
        // The tooltip is two lines: the generic About label over the panel kind's own description.
        _about.TooltipText = $"{Shell.Text(L.Panels.About)}\n{Shell.Text(kind.About)}";
        if (ShowOnStageButton != null)
        {
            ShowOnStageButton.TooltipText = Shell.Text(L.Object.ShowOnStage);
        }

        // The reason keeps its place across the change (the kept object does not move), like the rest of the heading.
        ShowNotApplicable(_keptAgainst);
        // The panel's own words are re-set after the shell's, at build as well as on every
        // language change.
        OnLocaleChanged();
    }

    /// <summary>Writes the declared heading (design system §4.3), or the catalog title when none is declared, and the context line.</summary>
    protected void RefreshHeading()
    {
        // Without a declared heading, the catalog title for the address is used.
        _heading.Text = Shell.Text(_headingMessage?.Invoke() ?? PanelCatalog.Title(Tab.Address));
        Msg? context = _subtitleMessage?.Invoke();
        _subtitle.Text = context is { } line ? Shell.Text(line) : "";
        // With no context line the subtitle is hidden, so it takes no height under the heading.
        _subtitle.Visible = context is { };
    }
}
