/*
 * A centred card that tells the user the workspace has no tab groups and offers buttons to restore
 * the default layout or reopen closed panels. Build must run once before Sync, because Sync and
 * Arrange read the shell context and the reopen button that Build stores. The owner calls Sync
 * with the unobstructed rectangle. Sync then decides visibility, enables or disables reopening,
 * and calls Arrange. Arrange sizes the card to its content column and centres it on that
 * rectangle. A locale change runs Arrange again, since translated text can change the label
 * heights.
 */
using AlteTor.App.Theming;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Game.Shell.Panels;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// The card shown over the workspace when every tab group is closed — a control holding a
/// frosted panel that offers to restore the default layout or to reopen recently closed panels.
/// </summary>
public partial class AllClosedCard : Control
{
    /// <summary>
    /// Fixed outer width. If Space(24) yields 24, the content column and the wrapping labels get
    /// 400 - 48 = 352.
    /// </summary>
    private const float CardWidth = 400f;

    private readonly GlassSurface _surface = new();
    private readonly VBoxContainer _column = new();
    /// <summary>
    /// Set in Build. Sync and Arrange dereference it, so calling either before Build fails.
    /// </summary>
    private ShellContext _shell = null!;
    private Button _reopen = null!;
    /// <summary>
    /// Set by the close button and cleared by Sync whenever groups exist, so a dismissal lasts only
    /// while the layout stays empty.
    /// </summary>
    private bool _dismissed;
    /// <summary>
    /// Stays at its default until the first Sync, and Arrange leaves Position alone while it is
    /// empty.
    /// </summary>
    private LogicalRect _area;

    public Button RestoreButton { get; private set; } = null!;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "AllClosedCard";
        // Stop keeps clicks on the card from reaching the workspace underneath.
        MouseFilter = MouseFilterEnum.Stop;
        // Starts hidden, and only Sync makes it visible.
        Visible = false;

        ThemeSpec spec = shell.Spec;

        // The surface fills the card, so it follows the Size that Arrange sets.
        _surface.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border = GamePalette.WithAlpha(GamePalette.Accent, 0.5f);
        AddChild(_surface);

        // The inset uses the same Space(24) value that Arrange adds around the column, so the two
        // must change together.
        _column.Position = new Vector2(spec.Space(24), spec.Space(24));
        _column.AddThemeConstantOverride("separation", spec.Space(12));
        _column.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_column);

        var tile = new IconTile();
        tile.Build(shell, Icon.Layout);
        _column.AddChild(tile);

        // The labels get this width as their minimum, so word wrapping has a width to break at and
        // the text grows downward.
        float innerWidth = CardWidth - spec.Space(24) * 2;
        var title = new Label
        {
            ThemeTypeVariation = Variations.TextTitle,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(innerWidth, 0),
        };
        NodeBindings.BindText(title, shell.Localizer, () => L.Shell.AllClosed.Title);
        _column.AddChild(title);

        var body = new Label
        {
            ThemeTypeVariation = Variations.TextBody,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(innerWidth, 0),
        };
        body.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        NodeBindings.BindText(body, shell.Localizer, () => L.Shell.AllClosed.Body);
        _column.AddChild(body);

        var buttons = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
        buttons.AddThemeConstantOverride("separation", spec.Space(8));

        RestoreButton = new Button
        {
            ThemeTypeVariation = Variations.ButtonPrimary,
            CustomMinimumSize = new Vector2(0, spec.ControlHeight),
            Icon = Icons.Get(Icon.Layout, 16),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(RestoreButton, shell.Localizer, () => L.Shell.AllClosed.Restore);
        // Once this creates groups, the next Sync sees them and hides the card.
        RestoreButton.Pressed += () => shell.Layout.ApplyPreset(shell.Host.Layouts.DefaultPreset);
        buttons.AddChild(RestoreButton);

        _reopen = new Button
        {
            CustomMinimumSize = new Vector2(0, spec.ControlHeight),
            Icon = Icons.Get(Icon.History, 16),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        NodeBindings.BindText(_reopen, shell.Localizer, () => L.Shell.AllClosed.Reopen);
        // Whether this is enabled is decided in Sync from the workspace's closed count.
        _reopen.Pressed += () => shell.Run(AlteTor.App.Shell.ShellAction.ReopenClosed);
        buttons.AddChild(_reopen);

        _column.AddChild(buttons);

        // Dismisses the card without changing the workspace — the layout stays empty, it is merely
        // no longer announced. It returns the moment anything is opened again.
        var close = new Button
        {
            ThemeTypeVariation = Variations.ButtonIcon,
            Icon = Icons.Get(Icon.Close, 16),
            CustomMinimumSize = new Vector2(28, 28),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        close.Pressed += () =>
        {
            _dismissed = true;
            Visible = false;
        };
        // The tooltip text is read once now and again on each LocaleChanged, with the subscription
        // tied to the button through NodeBindings.Bind.
        void RefreshClose() => close.TooltipText = shell.Text(L.Common.Close);
        RefreshClose();
        NodeBindings.Bind(close, () => shell.Localizer.LocaleChanged += RefreshClose,
                    () => shell.Localizer.LocaleChanged -= RefreshClose);
        close.Name = "Close";
        AddChild(close);

        // Pins the 28-pixel close button 8 pixels from the top and right edges. For a width of 400
        // it sits at x = 364.
        Resized += () => close.Position = new Vector2(Size.X - 36f, 8f);

        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Arrange,
            () => shell.Localizer.LocaleChanged -= Arrange);
    }

    public void Sync(LogicalRect unobstructed)
    {
        _area = unobstructed;

        WindowLayout layout = _shell.Layout;
        // An empty group list alone does not show the card; the dismissal and collapse flags must
        // also allow it.
        bool hasGroups = layout.Groups.Count > 0;
        if (hasGroups)
            _dismissed = false;

        // CollapsedAll keeps its own treatment — the panels are hidden, not closed, so there is
        // genuinely nothing to reopen and the hint is the better answer.
        Visible = !hasGroups && !_dismissed && !layout.CollapsedAll;
        // Even a hidden card keeps this state current.
        _reopen.Disabled = _shell.Workspace.Closed.Count == 0;

        Arrange();
    }

    private void Arrange()
    {
        int pad = _shell.Spec.Space(24);

        // The width is fixed first and ResetSize then shrinks the column to its minimum, so the
        // combined minimum height is measured at the wrapping width.
        _column.Size = new Vector2(CardWidth - pad * 2, 0);
        _column.ResetSize();
        _column.Size = new Vector2(CardWidth - pad * 2, _column.GetCombinedMinimumSize().Y);

        // The card height is the column height plus padding above and below.
        Size = new Vector2(CardWidth, _column.Size.Y + pad * 2);

        // Centred on the unobstructed rectangle, once one is known.
        if (!_area.IsEmpty)
            Position = new Vector2(
                (float)(_area.X + _area.Width / 2) - Size.X / 2f,
                (float)(_area.Y + _area.Height / 2) - Size.Y / 2f);
    }
}
