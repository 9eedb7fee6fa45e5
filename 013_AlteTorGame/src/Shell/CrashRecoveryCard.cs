/*
 * Builds a floating card with a warning-coloured border that offers to report a crash from the
 * previous run, with a report button and a close button. Build creates the surface, column, labels
 * and buttons once, and it must run before Offer, because Offer reads the shell and the body
 * label. Offer makes the card eligible to show, and only its first call counts. Sync takes the
 * unobstructed area and a hidden flag from outside. Arrange sizes the card to its content and pins
 * it to the top-right corner of that area.
 */
using AlteTor.App.Feedback;
using AlteTor.App.Theming;
using AlteTor.Localization;
using AlteTor.Workspace;
using AlteTor.Game.Shell.Panels;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Shell;

public partial class CrashRecoveryCard : Control
{
    public const float Margin = 16f;
    private const float CardWidth = 360f;

    private readonly GlassSurface _surface = new();
    private readonly VBoxContainer _column = new();
    private ShellContext? _shell;
    /// <summary>
    /// _offered, _closed and _hidden together decide visibility in Sync, and nothing resets
    /// _closed, so a closed card stays hidden.
    /// </summary>
    private bool _offered;
    private bool _hidden = true;
    private bool _closed;
    private bool _reported;
    /// <summary>
    /// This holds the last area given to Sync, so that Offer can re-run Sync with it.
    /// </summary>
    private LogicalRect _area;

    public Label Title { get; private set; } = null!;
    public Label Body { get; private set; } = null!;
    public Button TellButton { get; private set; } = null!;
    public Button CloseButton { get; private set; } = null!;

    public void Build(ShellContext shell)
    {
        _shell           = shell;
        Name             = nameof(CrashRecoveryCard);
        MouseFilter      = MouseFilterEnum.Stop;
        Visible          = false;
        ThemeSpec spec = shell.Spec;

        _surface.SetAnchorsPreset(LayoutPreset.FullRect);
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut   = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border  = GamePalette.WithAlpha(GamePalette.Warning, 0.5f);
        AddChild(_surface);

        _column.Position = new Vector2(spec.Space(16), spec.Space(16));
        _column.AddThemeConstantOverride("separation", spec.Space(8));
        _column.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_column);

        IconTile mark = new() { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        mark.Build(shell, Icon.Attention);
        _column.AddChild(mark);

        // The labels get the card width minus padding on both sides as their minimum width, so
        // word wrapping happens inside the column.
        float width = TextWidth();
        Title = new Label
        {
            ThemeTypeVariation    = Variations.TextTitle,
            AutowrapMode          = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize     = new Vector2(width, 0f),
        };
        NodeBindings.BindText(Title, shell.Localizer, () => L.Shell.CrashRecovery.Title);
        _column.AddChild(Title);

        Body = new Label
        {
            ThemeTypeVariation = Variations.TextBody,
            AutowrapMode       = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize  = new Vector2(width, 0f),
        };
        Body.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        // Passing the BodyText method lets the binding pick the sent or not-sent message from the
        // current _reported value.
        NodeBindings.BindText(Body, shell.Localizer, BodyText);
        _column.AddChild(Body);

        TellButton = new Button
        {
            ThemeTypeVariation = Variations.ButtonPrimary,
            CustomMinimumSize  = new Vector2(0f, spec.ControlHeight),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(TellButton, shell.Localizer, () => L.Shell.CrashRecovery.Tell);
        // The card closes before feedback opens, so it does not stay on screen behind the feedback
        // view.
        TellButton.Pressed += () =>
        {
            Close();
            shell.OpenFeedback(FeedbackOrigin.Crash);
        };
        _column.AddChild(TellButton);

        CloseButton = new Button
        {
            Name                    = "Close",
            ThemeTypeVariation      = Variations.ButtonIcon,
            Icon                    = Icons.Get(Icon.Close, 16),
            CustomMinimumSize       = new Vector2(28f, 28f),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        CloseButton.Pressed += Close;
        // The tooltip is set now and again on each locale change, through a subscription attached
        // and detached by NodeBindings.Bind.
        void Tip() => CloseButton.TooltipText = shell.Text(L.Common.Close);
        Tip();
        NodeBindings.Bind(CloseButton,
            () => shell.Localizer.LocaleChanged += Tip,
            () => shell.Localizer.LocaleChanged -= Tip);
        AddChild(CloseButton);

        // This keeps the close button 36 px from the right edge and 8 px from the top whenever the
        // card resizes.
        Resized += () => CloseButton.Position = new Vector2(Size.X - 36f, 8f);

        // Locale changes re-run Arrange, because translated text can change the label heights and
        // so the card height.
        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Arrange,
            () => shell.Localizer.LocaleChanged -= Arrange);
    }

    /// <summary>
    /// Показывает карточку после сбоя прошлого запуска и предлагает
    /// рассказать о нём; текст зависит от того, ушёл ли отчёт.
    /// </summary>
    public void Offer(bool reported)
    {
        // A second call is ignored, so the reported flag from the first call decides the body
        // text.
        if (_offered)
        {
            return;
        }
        _offered  = true;
        _reported = reported;
        // This sets the body text right away from the new flag instead of waiting for a locale
        // change.
        Body.Text = _shell!.Text(BodyText());
        Sync(_area, _hidden);
    }

    public void Sync(LogicalRect unobstructed, bool hidden)
    {
        _area   = unobstructed;
        _hidden = hidden;
        // For example, an offered card that is not closed still stays hidden while Sync is given
        // hidden as true.
        Visible = _offered && !_closed && !hidden;
        Arrange();
    }

    private Msg BodyText() => _reported ? L.Shell.CrashRecovery.Sent : L.Shell.CrashRecovery.NotSent;

    private void Close()
    {
        _closed  = true;
        Visible  = false;
    }

    private float TextWidth() => CardWidth - _shell!.Spec.Space(16) * 2f;

    private void Arrange()
    {
        // This guards against a Sync call before Build has stored the shell.
        if (_shell == null)
        {
            return;
        }
        int pad = _shell.Spec.Space(16);
        _column.Size = new Vector2(CardWidth - pad * 2, 0f);
        // ResetSize shrinks the column to its minimum, so the height read next fits the current
        // content and does not keep an older, larger size.
        _column.ResetSize();
        _column.Size = new Vector2(CardWidth - pad * 2, _column.GetCombinedMinimumSize().Y);
        // If Space(16) returns 16 and the column's minimum height is 120, the column becomes 328
        // by 120 and the card 360 by 152.
        Size = new Vector2(CardWidth, _column.Size.Y + pad * 2);
        if (!_area.IsEmpty)
        {
            // For an area whose Right is 1280 and Y is 0, the card goes to 904, 16. An empty area
            // leaves the position unchanged.
            Position = new Vector2((float)_area.Right - Margin - Size.X, (float)_area.Y + Margin);
        }
    }
}
