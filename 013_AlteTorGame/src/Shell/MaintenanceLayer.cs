using System;
using System.Threading.Tasks;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>The maintenance layer. While a window is still ahead it shows a thin banner with a countdown. While the window is underway
/// it shows a blocking full screen behind a scrim. The screen follows the session's clock, the server time and who is signed in, so a
/// window changed in the catalogue reaches players who are already in the game. The screen is built once and is then only shown and
/// hidden. It takes the keyboard focus as it appears.</summary>
public partial class MaintenanceLayer : Control
{
    /// <summary>How often the read is asked again while the screen is up.</summary>
    public const double RetrySeconds = 15d;

    /// <summary>The card's width.</summary>
    private const float CardWidth = 460f;

    /// <summary>
    /// The fold keeps the player's collapse between calls to Sync, so it lives as long as the
    /// layer.
    /// </summary>
    private readonly MaintenanceBannerFold _fold = new();
    private readonly GlassSurface _surface = new();
    private readonly VBoxContainer _column = new();
    private ShellContext? _shell;
    private UniverseClock? _clock;
    private ServerClock? _server;
    private IReadOnlyState<bool>? _signedIn;
    private Func<Task<bool>>? _retry;
    private Effect? _follow;
    private bool _game;
    private MaintenanceBanner? _banner;
    private MaintenanceScreen? _screen;
    /// <summary>
    /// The whole second the countdown last showed, or -1 while no window is ahead; _Process
    /// compares against it.
    /// </summary>
    private long _shownSecond = -1;

    /// <summary>The banner strip, centred on the top edge.</summary>
    public PanelContainer Banner { get; private set; } = null!;

    /// <summary>Its words.</summary>
    public Label BannerText { get; private set; } = null!;

    /// <summary>Its second line, shown only when the notice has a message.</summary>
    public Label BannerMessage { get; private set; } = null!;

    /// <summary>The button on the strip that folds it away.</summary>
    public KitButton CollapseButton { get; private set; } = null!;

    /// <summary>The full screen, scrim and card, shown and hidden as one.</summary>
    public Control Overlay { get; private set; } = null!;

    /// <summary>The screen's title and the message beneath it, exposed so the test pass can take them apart.</summary>
    public Label Title { get; private set; } = null!;

    /// <summary>Its message, shown only when the screen has one.</summary>
    public Label Message { get; private set; } = null!;

    /// <summary>True while the screen is up.</summary>
    public bool Blocking => Overlay.Visible;

    /// <summary>Fires when the screen comes up or steps away.</summary>
    public event Action? BlockingChanged;

    /// <summary>Builds the layer and subscribes to what it reads.</summary>
    /// <param name="shell">The shell context, for the theme, the text and the localiser.</param>
    /// <param name="clock">The session's clock, the window itself.</param>
    /// <param name="server">The server time, to count down by.</param>
    /// <param name="reactor">The reactor the calculation follows, so leaving the tree takes the subscription with it.</param>
    /// <param name="signedIn">True once somebody is signed in.</param>
    /// <param name="admin">True while the account in hand is an administrator, who is never shown the screen.</param>
    /// <param name="retry">The read everything is brought back from, asked on the timer while the screen is up.</param>
    public void Build(ShellContext shell, UniverseClock clock, ServerClock server, Reactor reactor, IReadOnlyState<bool> signedIn,
        IReadOnlyState<bool> admin, Func<Task<bool>> retry)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _signedIn = signedIn ?? throw new ArgumentNullException(nameof(signedIn));
        ArgumentNullException.ThrowIfNull(reactor);
        ArgumentNullException.ThrowIfNull(admin);
        _retry = retry ?? throw new ArgumentNullException(nameof(retry));

        Name = "MaintenanceLayer";
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The layer itself lets clicks through to the game; only the banner and the overlay stop
        // them.
        MouseFilter = MouseFilterEnum.Ignore;

        // Both builders read _shell, so they run after it is stored. The overlay is added first,
        // so the banner comes later in the child order.
        BuildOverlay();
        BuildBanner();

        // While the screen is up the read is asked again on the timer, which is what brings the world back once the window is over.
        var timer = new Godot.Timer { Name = "Retry", WaitTime = RetrySeconds, Autostart = true };
        timer.Timeout += () =>
        {
            if (Blocking) retry();
        };
        AddChild(timer);
        // A resize re-centres the banner and the card.
        Resized += Arrange;

        // The effect is created when the node enters the tree and disposed when it leaves, so it
        // never outlives the layer.
        NodeBindings.Bind(this, () =>
        {
            _follow = reactor.Effect(() =>
            {
                // Only a signed-in player who is not an administrator is shown the screen.
                var game = signedIn.Value && !admin.Value;

                // On becoming such a player the world is read again, so a window that opened before they arrived is seen.
                if (game && !_game) Godot.Callable.From(Reread).CallDeferred();

                _game = game;
                // Sync runs after the effect returns, with _game already holding the new value.
                Godot.Callable.From(Sync).CallDeferred();
            });
        }, () => { _follow?.Dispose(); _follow = null; });

        NodeBindings.Bind(this, () => clock.MaintenanceChanged += Sync, () => clock.MaintenanceChanged -= Sync);
        NodeBindings.Bind(this, () => shell.Localizer.LocaleChanged += Sync, () => shell.Localizer.LocaleChanged -= Sync);
    }

    /// <summary>
    /// Build must have run before the first frame, since _clock and _server are read here without a
    /// check.
    /// </summary>
    public override void _Process(double delta)
    {
        // The countdown moves every second, so the layer is synced whenever the whole second to the window changes. Comparing the
        // second keeps the per-frame cost small.
        if (_clock!.Maintenance is { Started: false } window && Second(window) != _shownSecond) Sync();
    }

    /// <summary>Reads the clock and the server time and puts the answer on the screen. Every input is read here rather than threaded in,
    /// which is what lets the test pass arrange a window and check what came of it without standing up the render effects.</summary>
    public void Sync()
    {
        // Deferred calls and events can arrive after the node has left the tree, when there is
        // nothing to draw into.
        if (!IsInsideTree()) return;

        // Taken before the overlay changes, so a first appearance and a change in blocking can
        // both be told apart.
        var wasBlocking = Overlay.Visible;
        // Null whenever the account is not a game player, which is what keeps administrators off
        // the screen.
        _screen = _game ? MaintenanceNotice.Screen(_clock!, _shell!.Localizer.Locale) : null;
        Overlay.Visible = _screen is not null;

        if (_screen is { } screen)
        {
            SetText(Title, _shell!.Text(screen.Title));
            Message.Visible = screen.Message is not null;
            // The empty string only clears old words; the label is already hidden.
            SetText(Message, screen.Message ?? "");

            // When the screen first comes up, open overlays are closed and the keyboard focus is taken on the next frame.
            if (!wasBlocking)
            {
                KitOverlay.Find(this)?.CloseAll();
                Godot.Callable.From(TakeFocus).CallDeferred();
            }
        }

        // Gated on sign-in alone, so administrators do see the banner, and never alongside the
        // screen.
        _banner = _signedIn!.Value && _screen is null ? MaintenanceNotice.Banner(_clock!, _server!.Now, _shell!.Localizer) : null;

        // The fold decides whether the banner shows, so one the player collapsed stays collapsed.
        var banner = _fold.Shows(_banner);
        // True only on the frame the banner goes from hidden to shown, which limits the live
        // announcement to that moment.
        var shown = banner && !Banner.Visible;
        Banner.Visible = banner;

        if (_banner is { } strip && banner)
        {
            // Announced only as it first appears, so a running countdown is not read out every second.
            BannerText.AccessibilityLive = shown ? AccessibilityServer.AccessibilityLiveMode.Polite : AccessibilityServer.AccessibilityLiveMode.Off;
            SetText(BannerText, _shell!.Text(strip.Text));
            SetText(BannerMessage, strip.Message);
            // An empty message hides the second line instead of leaving a blank gap.
            BannerMessage.Visible = strip.Message.Length > 0;
        }

        // Recorded after drawing, so _Process calls Sync again only when the rounded count moves,
        // for example from 91 at 90.2 seconds ahead to 90 at 89.9.
        _shownSecond = _clock!.Maintenance is { Started: false } pending ? Second(pending) : -1;
        // Arranged after the visibility is settled, since Arrange lays out only what is visible.
        Arrange();

        // Raised once per change, after the layout matches the new state.
        if (wasBlocking != Overlay.Visible) BlockingChanged?.Invoke();
    }

    /// <summary>Whole seconds to the window. Rounded up so the countdown never reads zero over a window that has not started yet.</summary>
    private long Second(MaintenanceWindow window) => (long)Math.Ceiling((window.StartsAt - _server!.Now).TotalSeconds);

    /// <summary>Asks the read again. One that fails leaves the screen standing, and the timer comes round again.</summary>
    private void Reread() => _retry!();

    /// <summary>Puts the keyboard focus on the overlay. Run one frame later, after the overlays closed in the same beat have let go of it.</summary>
    private void TakeFocus()
    {
        if (IsInsideTree() && Overlay.Visible) Overlay.GrabFocus();
    }

    /// <summary>The warning strip, pinned to the centre of the top edge and edged in the warning hue.</summary>
    private void BuildBanner()
    {
        var theme = _shell!.Spec;
        Banner = new PanelContainer { Name = "MaintenanceBanner", Visible = false, MouseFilter = MouseFilterEnum.Stop };
        Banner.AddThemeStyleboxOverride("panel", ThemeFactory.Box(GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 1f),
            GamePalette.WithAlpha(GamePalette.Warning, 0.6f), 1, 8, theme.Space(12), theme.Space(8)));

        var bar = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        bar.AddThemeConstantOverride("separation", theme.Space(12));
        Banner.AddChild(bar);

        // The two text lines stacked together, so a longer one never nudges the other out of line.
        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        stack.AddThemeConstantOverride("separation", theme.Space(4));
        bar.AddChild(stack);

        BannerText = new Label { Name = "Text", ThemeTypeVariation = Variations.TextBody, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        stack.AddChild(BannerText);

        BannerMessage = new Label
        {
            Name = "Message", ThemeTypeVariation = Variations.TextCaption, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(360f, 0), MouseFilter = MouseFilterEnum.Ignore,
        };
        BannerMessage.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        stack.AddChild(BannerMessage);

        // The collapse button sits at the end of the bar in the ghost style every other pill has. The click asks the fold and then
        // reads the picture back.
        CollapseButton = new KitButton(ButtonKind.Ghost, () => L.Maintenance.Banner.Collapse, Icon.ChevronUp)
        {
            Name = "Collapse", Hint = () => L.Maintenance.Banner.CollapseHint,
        };
        // Only a banner that is known can be collapsed; Sync then asks the fold again, which hides
        // it.
        CollapseButton.Pressed += () => { if (_banner is { } banner) _fold.Collapse(banner); Sync(); };
        bar.AddChild(CollapseButton);

        AddChild(Banner);
    }

    /// <summary>The full screen: a scrim over the whole window and the card centred on it.</summary>
    private void BuildOverlay()
    {
        var theme = _shell!.Spec;
        // Focus mode All is what lets TakeFocus grab focus on this plain Control. Stop keeps
        // clicks from reaching the game beneath.
        Overlay = new Control { Name = "MaintenanceOverlay", Visible = false, MouseFilter = MouseFilterEnum.Stop, FocusMode = FocusModeEnum.All };
        Overlay.SetAnchorsPreset(LayoutPreset.FullRect);

        // Nothing under the curtain may be pressed, so every input that reaches it is taken here.
        Overlay.GuiInput += _ => Overlay.AcceptEvent();
        AddChild(Overlay);

        // The scrim ignores the mouse, so clicks fall to the overlay, which accepts them.
        var scrim = new ColorRect { Name = "Scrim", Color = GamePalette.WithAlpha(GamePalette.Background, 0.8f), MouseFilter = MouseFilterEnum.Ignore };
        scrim.SetAnchorsPreset(LayoutPreset.FullRect);
        Overlay.AddChild(scrim);

        _surface.Name = "Card";
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border = GamePalette.WithAlpha(GamePalette.Warning, 0.5f);
        Overlay.AddChild(_surface);

        _column.Name = "Column";
        _column.AddThemeConstantOverride("separation", theme.Space(12));
        _column.MouseFilter = MouseFilterEnum.Pass;
        // When the wrapped words change height the card is re-measured on the next idle step.
        _column.MinimumSizeChanged += () => Godot.Callable.From(Arrange).CallDeferred();
        Overlay.AddChild(_column);

        // The width the words wrap at: the card width less the padding on both sides, the same
        // width Arrange sets on the column.
        var width = CardWidth - theme.Space(24) * 2;

        Title = Text(Variations.TextTitle, width);
        Title.Name = "Title";

        // Announced politely whenever it changes.
        Title.AccessibilityLive = AccessibilityServer.AccessibilityLiveMode.Polite;
        // Unlike the other labels, the title stops the mouse so its tooltip can be hovered.
        Title.MouseFilter = MouseFilterEnum.Stop;

        // The tooltip gives the time the window ends in UTC. It is read again each time, since the locale may change, and is absent
        // when the screen names no end.
        KitTooltip.Set(Title, () => _screen?.Until is { } at ? L.Maintenance.Screen.UntilHint(_shell!.Localizer.TextInUtc(L.StatusBar.Utc(at))) : default(UiText));

        Message = Text(Variations.TextBody, width);
        Message.Name = "Message";

        var waiting = Text(Variations.TextCaption, width);
        waiting.Name = "Waiting";
        waiting.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        // Bound to the localiser, so this line follows a locale change by itself.
        NodeBindings.BindText(waiting, _shell.Localizer, () => L.Maintenance.Screen.Waiting);

        // An indeterminate bar, since how long is left is not known.
        _column.AddChild(new ProgressBar
        {
            Name = "Progress", Indeterminate = true, ShowPercentage = false,
            CustomMinimumSize = new Vector2(width, 6f), MouseFilter = MouseFilterEnum.Ignore,
        });
    }

    /// <summary>A wrapping label added to the card's column. The card is sized to the words rather than the other way round.</summary>
    private Label Text(StringName variation, float width)
    {
        var label = new Label { ThemeTypeVariation = variation, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(width, 0f), MouseFilter = MouseFilterEnum.Ignore };
        _column.AddChild(label);
        return label;
    }

    /// <summary>
    /// Assigning only on change keeps the once-a-second Sync from resetting labels whose words
    /// stayed the same.
    /// </summary>
    private static void SetText(Label label, string text) { if (label.Text != text) label.Text = text; }

    private void Arrange()
    {
        var theme = _shell!.Spec;

        if (Banner.Visible)
        {
            // Reset first so the strip can shrink when its text gets shorter.
            Banner.ResetSize();
            var size = Banner.GetCombinedMinimumSize();
            Banner.Size = size;
            // Rounded to whole pixels so the strip does not sit on a half-pixel.
            Banner.Position = new Vector2(Mathf.Round((Size.X - size.X) / 2f), theme.Space(16));
        }

        // The card needs no layout while the screen is down.
        if (!Overlay.Visible) return;

        // The width is set first and the column is measured at it, which is what lets the card be the height its wrapped words need
        // rather than the height a one-line estimate guessed.
        var padding = theme.Space(24);
        _column.ResetSize();
        _column.Size = new Vector2(CardWidth - padding * 2, 0f);

        var height = _column.GetCombinedMinimumSize().Y + padding * 2;
        // Centred both ways and rounded to whole pixels, like the banner.
        var position = new Vector2(Mathf.Round((Size.X - CardWidth) / 2f), Mathf.Round((Size.Y - height) / 2f));

        _surface.Position = position;
        _surface.Size = new Vector2(CardWidth, height);
        // The column sits inside the card by the padding on each side.
        _column.Position = position + new Vector2(padding, padding);
    }
}
