/*
 * Shows the pre-sign-in entry screens as one centred card, with settings and feedback buttons in
 * the top-right corner and a version caption in the bottom-left. Build must run first: it creates
 * the children and binds an Effect that runs Follow, and the public properties stay null until
 * then. Follow passes each new (screen, notice) pair to Apply, which hides the layer on SignedIn
 * or otherwise shows the view that ViewOf creates once per screen. Arrange lays everything out on
 * resize and after each Apply, while column size and locale changes reach it through the
 * coalescing QueueArrange.
 */
using System;
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Shell.Settings;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Entry;

/// <summary>
/// Modal shell surface for the unauthenticated front door. It owns no screen state of its own.
/// Which form view is visible is derived wholesale from <see cref="AlteTor.App.Entry.EntryFlow.Screen"/>
/// by an Effect, so every transition, and any later change to the state machine, reaches the view
/// through the same single path. All screen instances are created once and retained hidden so that
/// in-progress form input survives transitions.
/// </summary>
public partial class EntryLayer : Control
{
    /// <summary>
    /// Full card width including the inset on both sides, so the content column gets CardWidth
    /// minus twice Space(24).
    /// </summary>
    public const float CardWidth = 440f;

    /// <summary>The glass surface drawn behind the scroll.</summary>
    private readonly GlassSurface _surface = new();
    private readonly ScrollContainer _scroll = new();
    private readonly VBoxContainer _column = new();
    /// <summary>
    /// Holds at most one view per screen, each added to _column once and never removed.
    /// </summary>
    private readonly Dictionary<App.Entry.EntryScreen, EntryView> _views = new();

    private Effect? _follow;
    /// <summary>
    /// Last applied (screen, notice) pair, null before the first Follow, so the first run always
    /// applies.
    /// </summary>
    private (App.Entry.EntryScreen Screen, App.Entry.EntryNotice? Notice)? _applied;
    private KitDialog? _settings;
    private FeedbackFormDialog? _feedback;
    /// <summary>
    /// True from QueueArrange until the deferred Arrange runs, so repeated requests in one frame
    /// schedule a single call.
    /// </summary>
    private bool _arrangeQueued;

    public ShellContext Shell { get; private set; } = null!;
    public App.Entry.EntryFlow Flow { get; private set; } = null!;
    public Reactor Reactor { get; private set; } = null!;
    public Uri Site { get; private set; } = null!;
    /// <summary>
    /// Width of the scroll and column, for example 440 - 2 * 24 = 392 if Space(24) returns 24.
    /// </summary>
    public float InnerWidth { get; private set; }

    /// <summary>The view currently shown, or <see langword="null"/> while gone or closed.</summary>
    public EntryView? View { get; private set; }

    public KitButton SettingsButton { get; private set; } = null!;
    public KitButton FeedbackButton { get; private set; } = null!;
    public Control Corner { get; private set; } = null!;

    /// <summary>The glass card itself.</summary>
    public Control Card => _surface;

    /// <summary>The settings dialog, or <see langword="null"/> while none is open.</summary>
    public KitDialog? SettingsDialog => _settings is { IsOpen: true } ? _settings : null;

    /// <summary>The open feedback dialog, or <see langword="null"/> while none is open.</summary>
    public KitDialog? FeedbackDialog => _feedback.Open;

    /// <summary>
    /// Raised after every applied change, whether a view was shown or the layer was hidden on
    /// sign-in.
    /// </summary>
    public event Action? Changed;

    public void Build(ShellContext shell, App.Entry.EntryFlow flow, Reactor reactor, Uri site)
    {
        Shell = shell ?? throw new ArgumentNullException(nameof(shell));
        Flow = flow ?? throw new ArgumentNullException(nameof(flow));
        Reactor = reactor ?? throw new ArgumentNullException(nameof(reactor));
        Site = site ?? throw new ArgumentNullException(nameof(site));
        // Created here because it needs both this layer and the shell, so _feedback stays null
        // until Build runs.
        _feedback = new FeedbackFormDialog(this, shell);

        Name = nameof(EntryLayer);
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks on empty parts of this full-rect layer from reaching controls behind
        // it.
        MouseFilter = MouseFilterEnum.Stop;

        var spec = shell.Spec;
        InnerWidth = CardWidth - spec.Space(24) * 2;

        _surface.Name = "Card";
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border = GamePalette.WithAlpha(GamePalette.Accent, 0.5f);
        AddChild(_surface);

        _scroll.Name = "Scroll";
        // Horizontal scrolling is off because the column is pinned to InnerWidth; only tall
        // content scrolls.
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        // Scrolls the focused field into view when focus moves by keyboard.
        _scroll.FollowFocus = true;
        _scroll.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_scroll);

        _column.Name = "Column";
        _column.MouseFilter = MouseFilterEnum.Pass;
        _column.CustomMinimumSize = new Vector2(InnerWidth, 0);
        // A view that grows or shrinks changes the column's minimum size, and the card height has
        // to follow it.
        _column.MinimumSizeChanged += QueueArrange;
        _scroll.AddChild(_column);

        // The hint combines the localized title with the keys bound to OpenSettings, and it is
        // built lazily at display time.
        SettingsButton = new KitButton(ButtonKind.Icon, () => L.Panels.Settings.Title, Icon.Settings)
        {
            Name = "Settings",
            Hint = () => UiText.Verbatim(shell.WithKeys(shell.Text(L.Panels.Settings.Title), ShellAction.OpenSettings))
        };
        SettingsButton.Pressed += OpenSettings;
        AddChild(SettingsButton);

        FeedbackButton = new KitButton(ButtonKind.Icon, () => L.Shell.SendFeedback, Icon.Feedback)
        {
            Name = "Feedback",
            Hint = () => UiText.Verbatim(shell.WithKeys(shell.Text(L.Shell.SendFeedback), ShellAction.SendFeedback))
        };
        // Wrapped in a lambda so the button call uses the default null origin.
        FeedbackButton.Pressed += () => OpenFeedback();
        AddChild(FeedbackButton);

        var version = new HBoxContainer
        {
            Name = "Version",
            ThemeTypeVariation = Variations.GapSm,
            MouseFilter = MouseFilterEnum.Ignore
        };
        var number = KitText.Make(TextStyle.Caption, () => L.App.Version("0.5.4"));
        number.Name = "Number";
        // NoTrimming lets the caption keep its full width, which Arrange reads as its minimum
        // size.
        number.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        version.AddChild(number);
        var channel = KitText.Make(TextStyle.Caption,
            () => App.AppIdentity.ChannelName(App.AppIdentity.Channel));
        channel.Name = "Channel";
        channel.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        channel.Uppercase = true;
        version.AddChild(channel);
        Corner = version;
        AddChild(version);

        Resized += Arrange;
        // The Effect exists only while this node is bound, and unbinding disposes it and clears
        // the field.
        this.Bind(() => _follow = reactor.Effect(Follow), () => { _follow?.Dispose(); _follow = null; });
        // A new locale can change text widths and heights, so the layout is queued again.
        this.Bind(
            () => shell.Localizer.LocaleChanged += QueueArrange,
            () => shell.Localizer.LocaleChanged -= QueueArrange);
    }

    /// <summary>
    /// Stays true after a screen is left, because views are kept hidden rather than freed.
    /// </summary>
    public bool HasShown(App.Entry.EntryScreen screen) => _views.ContainsKey(screen);

    /// <summary>Opens the shared settings dialog, or does nothing while one is already showing.</summary>
    public void OpenSettings()
    {
        if (!Visible || SettingsDialog is not null)
            return;
        var view = new GeneralSettings();
        view.Build(Shell);
        var dialog = new KitDialog(() => L.Panels.Settings.Title, view, []);
        // Clears the field only if it still refers to this dialog, so an older dialog leaving the
        // tree cannot wipe a newer one.
        dialog.TreeExited += () =>
        {
            if (ReferenceEquals(_settings, dialog))
                _settings = null;
        };
        _settings = dialog;
        dialog.Open(this);
    }

    /// <summary>
    /// Opens the shared feedback form over the entry screen, leaving the screen and its state
    /// untouched behind it. Does nothing while this layer is hidden.
    /// </summary>
    public void OpenFeedback(App.Feedback.FeedbackOrigin? origin = null)
    {
        if (!Visible)
            return;
        _feedback.Show(origin);
    }

    /// <summary>Moves focus into the current form unless something already inside this layer holds it.</summary>
    public void TakeFocus()
    {
        if (View is null || !View.IsVisibleInTree())
            return;
        // Focus moves when nothing holds it, when the shell stage holds it, or when a control
        // inside this layer does. Focus held elsewhere, such as in an open dialog, is left alone.
        var focused = GetViewport().GuiGetFocusOwner();
        if (focused is null || ReferenceEquals(focused, Shell.Stage) || IsAncestorOf(focused))
            View.FocusFirst();
    }

    private void Follow()
    {
        var screen = Flow.Screen.Value;
        var notice = Flow.Notice.Value;
        // Including the notice means a new notice on the same screen re-applies it, which reruns
        // Shown, resets the scroll and refocuses.
        var now = (screen, notice);
        if (_applied == now)
            return;
        _applied = now;
        Apply(screen);
    }

    private void Apply(App.Entry.EntryScreen screen)
    {
        // SignedIn has no view, so the whole layer is hidden and any open dialogs are closed with
        // it.
        if (screen == App.Entry.EntryScreen.SignedIn)
        {
            SettingsDialog?.Close();
            FeedbackDialog?.Close();
            Visible = false;
            View = null;
            Changed?.Invoke();
            return;
        }

        var view = ViewOf(screen);
        foreach (var other in _views.Values)
            other.Visible = ReferenceEquals(other, view);
        View = view;
        Visible = true;
        view.Shown();
        _scroll.ScrollVertical = 0;
        // Runs synchronously after Visible is set, since Arrange does nothing while the layer is
        // hidden.
        Arrange();
        TakeFocus();
        Changed?.Invoke();
    }

    /// <summary>Materialises a view on first use and keeps it for the lifetime of this layer.</summary>
    private EntryView ViewOf(App.Entry.EntryScreen screen)
    {
        if (_views.TryGetValue(screen, out var view))
            return view;
        // SignedIn would reach the throwing arm, but Apply handles it before calling ViewOf.
        view = screen switch
        {
            App.Entry.EntryScreen.Boot => new BootView(),
            App.Entry.EntryScreen.SignIn => new SignInView(),
            App.Entry.EntryScreen.Register => new RegisterView(),
            App.Entry.EntryScreen.VerifyEmail => new VerifyEmailView(),
            App.Entry.EntryScreen.ForgotPassword => new ForgotPasswordView(),
            App.Entry.EntryScreen.ResetPassword => new ResetPasswordView(),
            App.Entry.EntryScreen.TwoFactorCode => new TwoFactorCodeView(),
            App.Entry.EntryScreen.TwoFactorEnrol => new TwoFactorEnrolView(),
            _ => throw new ArgumentOutOfRangeException(nameof(screen), screen, null)
        };
        // The view is parented before Build so it is already inside the column when it builds
        // itself.
        _column.AddChild(view);
        view.Build(this);
        _views[screen] = view;
        return view;
    }

    /// <summary>Defers re-arranging to the end of the frame, coalescing repeated requests.</summary>
    private void QueueArrange()
    {
        if (_arrangeQueued)
            return;
        _arrangeQueued = true;
        Callable.From(Arrange).CallDeferred();
    }

    private void Arrange()
    {
        // The flag is cleared first, so a direct call from Resized or Apply also satisfies any
        // pending request.
        _arrangeQueued = false;
        // A hidden or zero-sized layer is skipped, and the next resize or Apply lays it out.
        if (!Visible || Size.X <= 0 || Size.Y <= 0)
            return;
        var spec = Shell.Spec;
        var inset = spec.Space(24);
        var margin = spec.Space(16);
        var wanted = _column.GetCombinedMinimumSize().Y;
        // The card never exceeds the screen minus margins. With Size.Y 600, margin 16 and inset
        // 24, the cap is 600 - 32 - 48 = 520: a column wanting 700 gets 520 and scrolls, while one
        // wanting 300 gets 300.
        var innerHeight = Mathf.Max(0f, Mathf.Min(wanted, Size.Y - margin * 2 - inset * 2));
        var card = new Vector2(CardWidth, innerHeight + inset * 2);
        // Centres the card, and rounding keeps its edges on whole pixels.
        var origin = ((Size - card) / 2f).Round();

        _surface.Position = origin;
        _surface.Size = card;
        _scroll.Position = origin + new Vector2(inset, inset);
        _scroll.Size = new Vector2(InnerWidth, innerHeight);

        var settings = SettingsButton.GetCombinedMinimumSize();
        SettingsButton.Size = settings;
        SettingsButton.Position = new Vector2(Size.X - margin - settings.X, margin);

        var feedback = FeedbackButton.GetCombinedMinimumSize();
        FeedbackButton.Size = feedback;
        // Sits to the left of the settings button, separated by a Space(4) gap and sharing its top
        // margin.
        FeedbackButton.Position = new Vector2(SettingsButton.Position.X - spec.Space(4) - feedback.X, margin);

        var corner = Corner.GetCombinedMinimumSize();
        Corner.Size = corner;
        // The version row is anchored to the bottom-left by its own minimum size.
        Corner.Position = new Vector2(margin, Size.Y - margin - corner.Y);
    }
}
