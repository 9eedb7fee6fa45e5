using System;
using AlteTor.App;
using AlteTor.App.Theming;
using AlteTor.App.Updates;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Theme;
using Godot;
using AlteTor.Localization;
using AlteTor.Update;

namespace AlteTor.Game.Shell;

/// <summary>
/// Shows update state: a slim banner at the top of the shell, and a blocking overlay
/// with a centered card that holds the status, progress and the buttons that answer it.
/// </summary>
public partial class UpdateLayer : Control
{
    /// <summary>the overlay card's fixed width.</summary>
    private const float CardWidth = 460f;

    private readonly GlassSurface _surface = new();
    private readonly VBoxContainer _column = new();

    private ShellContext _shell = null!;
    private ClientUpdater _updates = null!;
    private UpdateBannerFold _fold = null!;
    private Effect? _follow;
    private Label _status = null!;
    private Label _target = null!;
    private ProgressBar _progress = null!;

    /// <summary>the second the countdown last drew, so the frame clock stays cheap.</summary>
    private long _shownSecond = -1;

    /// <summary>the banner as last shown, so a poll's unchanged version never says itself again.</summary>
    private UpdateBanner? _shownBanner;

    private bool _arrangeQueued;

    /// <summary>The full-screen layer that blocks the shell behind the update card.</summary>
    public Control Overlay { get; private set; } = null!;

    /// <summary>the plate the banner's text and its buttons sit on.</summary>
    public PanelContainer Banner { get; private set; } = null!;

    /// <summary>Retries the update.</summary>
    public Button RetryButton { get; private set; } = null!;

    /// <summary>Opens the published download page, where an update would land.</summary>
    public Button DownloadPageButton { get; private set; } = null!;

    /// <summary>Opens the problem form, even while the overlay blocks the shell.</summary>
    public Button ReportButton { get; private set; } = null!;

    /// <summary>the problem form while it is open above the overlay, or null.</summary>
    public KitDialog FeedbackDialog => _feedback.Open;

    private FeedbackFormDialog _feedback = null!;

    /// <summary>the banner's text.</summary>
    public Label BannerText { get; private set; } = null!;

    /// <summary>puts a downloaded build on now instead of waiting on close.</summary>
    public Button InstallNowButton { get; private set; } = null!;

    /// <summary>folds the row back into its corner indicator without dismissing it.</summary>
    public Button CollapseButton { get; private set; } = null!;

    /// <summary>Raised when the banner folds away while it held keyboard focus.</summary>
    public event Action? BannerCollapsed;

    /// <summary>Whether the overlay is up and blocks the shell.</summary>
    public bool Blocking => Overlay.Visible;

    public void Build(ShellContext shell, ClientUpdater updates, Reactor reactor, UpdateBannerFold fold)
    {
        ArgumentNullException.ThrowIfNull(reactor);
        ArgumentNullException.ThrowIfNull(fold);

        _shell = shell;
        _feedback = new FeedbackFormDialog(this, shell);
        _updates = updates;
        _fold = fold;

        Name = "UpdateLayer";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        BuildBanner();
        BuildOverlay();

        // A resize moves both the centered banner and the centered card.
        Resized += Arrange;
        NodeBindings.Bind(
            this,
            () => _follow = reactor.Effect(Sync),
            () =>
            {
                // Disposing and nulling together means a later unbind disposes nothing twice.
                _follow?.Dispose();
                _follow = null;
            });
        NodeBindings.Bind(
            this,
            () => shell.Localizer.LocaleChanged += Sync,
            () => shell.Localizer.LocaleChanged -= Sync);
        NodeBindings.Bind(
            this,
            () => GetViewport().GuiFocusChanged += KeepFocus,
            () => GetViewport().GuiFocusChanged -= KeepFocus);
        NodeBindings.Bind(
            this,
            () => fold.Changed += ShowBanner,
            () => fold.Changed -= ShowBanner);
    }

    /// <summary>Puts the keyboard on the banner's collapse control.</summary>
    public void FocusBanner() => Callable.From(() =>
    {
        // The deferred call can run after the layer has left the tree or after the banner has
        // folded away; then it does nothing.
        if (IsInsideTree() && Banner.Visible)
        {
            CollapseButton.GrabFocus();
        }
    }).CallDeferred();

    public override void _Process(double delta)
    {
        // Both sides are -1 while nothing is scheduled. Only a change in the whole second, or a
        // schedule appearing or going away, leads to a Sync here, and never without a banner.
        if (_fold.Banner != null && SecondShown() != _shownSecond)
        {
            Sync();
        }
    }

    public override void _Input(InputEvent @event)
    {
        // The problem form sits above the overlay and needs the keyboard itself;
        // trapping focus here while it is open would strand it.
        if (Blocking && FeedbackDialog == null)
        {
            KitOverlay.TrapFocus(_column, @event);
        }
    }

    /// <summary>
    /// Shows or hides the banner as the fold says; reports a collapse that took focus with it.
    /// </summary>
    private void ShowBanner()
    {
        var visible = _fold.ShowsBanner ? _fold.Banner : null;
        // This has to be read before the banner is hidden below, because the focus owner is tested
        // for being inside the banner.
        var hadFocus = Banner.Visible && IsInsideTree()
            ? GetViewport().GuiGetFocusOwner() is Control owner && Banner.IsAncestorOf(owner)
            : false;

        Banner.Visible = visible != null;
        // Only a fold into the corner indicator raises the event. A banner that disappears with no
        // indicator leaves it quiet.
        if (hadFocus && _fold.ShowsIndicator)
        {
            BannerCollapsed?.Invoke();
        }

        if (visible != null)
        {
            // The new banner is compared with the one last shown, so the live region speaks only
            // when the notice differs from what was already on screen.
            BannerText.AccessibilityLive = UpdateNotice.Announces(_shownBanner, visible)
                ? AccessibilityServer.AccessibilityLiveMode.Polite
                : AccessibilityServer.AccessibilityLiveMode.Off;
            SetText(BannerText, _shell.Text(visible.Text));
            InstallNowButton.Visible = visible.CanInstallNow;
            Arrange();
        }

        // This is cleared to null when the banner hides, so the next banner to appear is compared
        // with nothing.
        _shownBanner = visible;
    }

    /// <summary>
    /// Pulls keyboard focus back into the overlay when it lands outside it while it blocks.
    /// </summary>
    private void KeepFocus(Control owner)
    {
        // Focus that lands on the overlay or inside it is left alone, and so is all focus while
        // the problem form is open above it.
        if (Blocking && FeedbackDialog == null && owner != Overlay && !Overlay.IsAncestorOf(owner))
        {
            // The grab is deferred so it runs after the focus change being reported has finished,
            // not inside it.
            Callable.From(TakeFocus).CallDeferred();
        }
    }

    /// <summary>
    /// Puts the keyboard on the overlay when focus was left to fall outside it.
    /// </summary>
    private void TakeFocus()
    {
        // A queued request can outlive the model it was sent from; grabbing a dead tree's
        // focus would keep KeepFocus answering forever.
        if (!IsInsideTree() || !Overlay.Visible)
        {
            return;
        }

        (RetryButton.Visible ? RetryButton : Overlay).GrabFocus();
    }

    /// <summary>
    /// The whole second the countdown is on, or -1 without a scheduled update to count.
    /// </summary>
    private long SecondShown()
    {
        ScheduledUpdate? scheduled = _updates.Scheduled.Value;
        // Returns -1 with no schedule, the same value _shownSecond starts at.
        return scheduled == null ? -1 : UpdateCountdown.Seconds(scheduled.EnforceAt - _updates.Now);
    }

    /// <summary>
    /// A slim plate centered at the top: the banner's text, an install-now button and a collapse control.
    /// </summary>
    private void BuildBanner()
    {
        ThemeSpec spec = _shell.Spec;

        Banner = new PanelContainer
        {
            Name = "UpdateBanner",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
        };
        // The fill's alpha is forced to 1, so the banner is opaque over whatever is behind it.
        Banner.AddThemeStyleboxOverride("panel", ThemeFactory.Box(
            GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 1f), GamePalette.WithAlpha(GamePalette.Accent, 0.55f),
            borderWidth: 1, cut: 8, padX: spec.Space(12), padY: spec.Space(8)));

        var row = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
        };
        row.AddThemeConstantOverride("separation", spec.Space(12));
        Banner.AddChild(row);

        BannerText = new Label
        {
            Name = "Text",
            ThemeTypeVariation = Variations.TextBody,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddChild(BannerText);

        InstallNowButton = new Button
        {
            Name = "InstallNow",
            ThemeTypeVariation = Variations.ButtonPrimary,
            CustomMinimumSize = new Vector2(0f, spec.ControlHeight),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(InstallNowButton, _shell.Localizer, () => L.Update.Banner.InstallNow);
        InstallNowButton.Pressed += () =>
        {
            _updates.InstallNow();
            // Sync runs right after the request, so the banner reflects the new state without
            // waiting for a reactive push.
            Sync();
        };
        row.AddChild(InstallNowButton);

        CollapseButton = new KitButton(ButtonKind.Ghost, () => L.Update.Banner.Collapse, Icon.ChevronUp)
        {
            Name = "Collapse",
            Hint = () => L.Update.Banner.CollapseHint,
        };
        CollapseButton.Pressed += () => _fold.Collapse();
        row.AddChild(CollapseButton);

        AddChild(Banner);
    }

    /// <summary>
    /// A centered card over a dimming scrim that takes every click: title, description,
    /// target, status, progress, and the retry, download-page and report buttons.
    /// </summary>
    private void BuildOverlay()
    {
        ThemeSpec spec = _shell.Spec;

        Overlay = new Control
        {
            Name = "UpdateOverlay",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            FocusMode = FocusModeEnum.All,
        };
        Overlay.SetAnchorsPreset(LayoutPreset.FullRect);

        // Eats every click that lands here, over the card or not.
        Overlay.GuiInput += _ => Overlay.AcceptEvent();
        AddChild(Overlay);

        var scrim = new ColorRect
        {
            Name = "Scrim",
            Color = GamePalette.WithAlpha(GamePalette.Background, 0.8f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        scrim.SetAnchorsPreset(LayoutPreset.FullRect);
        Overlay.AddChild(scrim);

        _surface.Name = "Card";
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border = GamePalette.WithAlpha(GamePalette.Accent, 0.5f);
        Overlay.AddChild(_surface);

        _column.Name = "Column";
        _column.AddThemeConstantOverride("separation", spec.Space(12));
        // The column passes clicks on, so a click between buttons still reaches the overlay and is
        // consumed there.
        _column.MouseFilter = MouseFilterEnum.Pass;
        _column.MinimumSizeChanged += QueueArrange;
        Overlay.AddChild(_column);

        // The labels' minimum width equals the column's inner width in Arrange: 460 less a pad on
        // each side, so 412 with a pad of 24. Text wraps at the same width the card gives it.
        var textWidth = CardWidth - spec.Space(24) * 2;
        NodeBindings.BindText(Text(Variations.TextTitle, textWidth), _shell.Localizer, () => L.Update.Overlay.Title);

        var body = Text(Variations.TextBody, textWidth);
        body.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        NodeBindings.BindText(body, _shell.Localizer, () => L.Update.Overlay.Description);

        _target = Text(Variations.TextCaption, textWidth);
        _target.Name = "Target";

        _status = Text(Variations.TextBody, textWidth);
        _status.Name = "Status";
        _status.AccessibilityLive = AccessibilityServer.AccessibilityLiveMode.Polite;

        _progress = new ProgressBar
        {
            Name = "Progress",
            MinValue = 0,
            MaxValue = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(textWidth, 6),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _column.AddChild(_progress);

        var buttons = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
        };
        buttons.AddThemeConstantOverride("separation", spec.Space(8));

        RetryButton = new Button
        {
            Name = "Retry",
            ThemeTypeVariation = Variations.ButtonPrimary,
            CustomMinimumSize = new Vector2(0f, spec.ControlHeight),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(RetryButton, _shell.Localizer, () => L.Common.Retry);
        RetryButton.Pressed += () =>
        {
            _updates.Retry();
            // Sync runs right after the retry, so status and progress update at once.
            Sync();
        };
        buttons.AddChild(RetryButton);

        DownloadPageButton = new Button
        {
            Name = "DownloadPage",
            ThemeTypeVariation = Variations.ButtonGhost,
            CustomMinimumSize = new Vector2(0f, spec.ControlHeight),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(DownloadPageButton, _shell.Localizer, () => L.Update.Overlay.DownloadPage);
        // This opens the download page of the channel the installed build belongs to.
        DownloadPageButton.Pressed += () => OS.ShellOpen(
            AppIdentity.UpdateChannelOf(BuildChannel.Production).DownloadPage);
        buttons.AddChild(DownloadPageButton);

        ReportButton = new Button
        {
            Name = "ReportProblem",
            ThemeTypeVariation = Variations.ButtonGhost,
            CustomMinimumSize = new Vector2(0f, spec.ControlHeight),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(ReportButton, _shell.Localizer, () => L.Common.ReportProblem);
        // The form opens above the overlay. While it is open, both the focus trap and KeepFocus
        // stand down.
        ReportButton.Pressed += () => _feedback.Show(null);
        buttons.AddChild(ReportButton);

        _column.AddChild(buttons);
    }

    /// <summary>
    /// Reads the updater into the shared fold and the blocking card: the card shows while a
    /// mandatory update has something to say, with its status, target, progress and the answers
    /// it allows.
    /// </summary>
    private void Sync()
    {
        _shownSecond = SecondShown();
        _fold.Banner = UpdateNotice.Banner(_updates, _updates.Now);

        var overlay = UpdateNotice.Overlay(_updates);
        // The keyboard moves onto the card only as it appears, not on every later Sync.
        var appearing = overlay != null && !Overlay.Visible;
        Overlay.Visible = overlay != null;
        if (overlay != null)
        {
            SetText(_status, _shell.Text(overlay.Status));
            SetText(_target, overlay.Target is { } target ? _shell.Text(target) : "");
            _target.Visible = overlay.Target != null;
            // Busy without a percentage runs the bar without a value.
            _progress.Visible = overlay.Busy;
            _progress.Indeterminate = overlay.Percent == null;
            _progress.Value = overlay.Percent ?? 0;
            RetryButton.Visible = overlay.CanRetry;
            DownloadPageButton.Visible = overlay.OffersDownloadPage;
            ReportButton.Visible = overlay.CanReport;
        }
        if (appearing)
        {
            Callable.From(TakeFocus).CallDeferred();
        }
        Arrange();
    }

    private Label Text(StringName variation, float width)
    {
        var label = new Label
        {
            ThemeTypeVariation = variation,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(width, 0),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _column.AddChild(label);
        return label;
    }

    private static void SetText(Label label, string text)
    {
        // An equal text leaves the label untouched, so a repeated Sync makes no change on it.
        if (label.Text != text)
        {
            label.Text = text;
        }
    }

    private void QueueArrange()
    {
        if (_arrangeQueued)
        {
            // Many minimum-size changes in one frame, such as several labels getting new text, end
            // in a single deferred Arrange.
            return;
        }

        _arrangeQueued = true;
        Callable.From(() =>
        {
            // The flag is cleared before Arrange runs, so a size change caused by Arrange itself
            // queues one more pass instead of being dropped.
            _arrangeQueued = false;
            Arrange();
        }).CallDeferred();
    }

    private void Arrange()
    {
        ThemeSpec spec = _shell.Spec;

        if (Banner.Visible)
        {
            Vector2 size = Banner.GetCombinedMinimumSize();
            Banner.Size = size;
            // The banner is centered and rounded to a whole pixel, 16 spacing units from the top.
            // A 500-wide banner on a 1280-wide layer sits at x 390.
            Banner.Position = new Vector2(Mathf.Round((Size.X - size.X) / 2f), spec.Space(16));
        }

        if (!Overlay.Visible)
        {
            // While the overlay is hidden the card is not laid out. It is laid out again on the
            // next Arrange after the overlay shows.
            return;
        }

        var pad = spec.Space(24);
        var card = CardWidth;

        // The column is reset to the card's inner width before its height is read, so
        // the card grows around the wrapped text instead of a single long line.
        _column.ResetSize();
        _column.Size = new Vector2(card - pad * 2, 0);
        // With a pad of 24 and a column whose minimum height is 300, the card is 460 by 348. On a
        // 1280 by 720 layer it starts at (410, 186).
        var height = _column.GetCombinedMinimumSize().Y + pad * 2;
        var origin = new Vector2((Size.X - card) / 2f, (Size.Y - height) / 2f);
        // Rounding puts the card and the column on whole pixels.
        origin = new Vector2(Mathf.Round(origin.X), Mathf.Round(origin.Y));

        _surface.Position = origin;
        _surface.Size = new Vector2(card, height);
        _column.Position = origin + new Vector2(pad, pad);
    }
}
