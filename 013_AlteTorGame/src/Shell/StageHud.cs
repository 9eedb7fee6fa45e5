using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// The breadcrumb and zoom/control pills in the stage band; they move with the docking and
/// collapse-all controls they are aligned with.
public partial class StageHud : Control
{
    // Breadcrumb and control pills follow the Prototype Ui altitude's outer 16px margin.
    private const float Margin = 16f;
    private const float Gap = 8f;

    private readonly GlassSurface _crumbSurface = new();
    private readonly HBoxContainer _crumbs = new();
    private readonly GlassSurface _controlsSurface = new();
    private readonly HBoxContainer _controls = new();
    private readonly GlassSurface _hintSurface = new();
    private readonly Label _hint = new();

    private ShellContext? _shell;
    private Button _galaxy = null!;
    private Button _system = null!;
    private Label _systemCurrent = null!;
    private Label _body = null!;
    private Label _separatorTwo = null!;
    private Button _collapse = null!;
    private LogicalRect _area;
    private IReadOnlyList<LogicalRect> _floating = Array.Empty<LogicalRect>();
    private StageLevel _level = (StageLevel)(-1);  // sentinel: first report always differs
    /// <summary>
    /// Paired with the level sentinel: no real focus index equals int.MinValue, so the first
    /// FollowStage always runs in full.
    /// </summary>
    private int _focus = int.MinValue;

    /// The one Collapse all toggle, reachable through the controller's hint bar.
    public Button CollapseButton => _collapse;

    /// The pill holding the zoom/control buttons.
    public Control ControlsPlate => _controlsSurface;

    /// The pill holding the breadcrumb path.
    public Control BreadcrumbPlate => _crumbSurface;

    /// <summary>The global y of the breadcrumb pill's bottom edge — the floor the hint line must
    /// stay below when two floating windows leave no column from pointer to screen bottom.</summary>
    public float TopRowBottom => _crumbSurface.Position.Y + _crumbSurface.Size.Y;

    /// The controls hint line, one step below the hint bar.
    public Control HintPlate => _hintSurface;

    /// <summary>Built once, in the view's Ready — localised text resolves then (worklist: Localizer).</summary>
    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = nameof(StageHud);
        // The backdrop and every surface this controller owns: anchoring stretch so their children
        // (the breadcrumb and control rows) are laid out from the top-left instead of defaulting
        // to the parent centre -- which left both pills over the canvas centre, covering the body.
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The backdrop passes every event through to the body beneath it, and the accelerator
        // table buttons carry are local to this node: both would swallow the WASD the Host
        // delivers through the stage's fallback path.
        MouseFilter = MouseFilterEnum.Ignore;

        Plate(_crumbSurface, _crumbs);
        _galaxy = Crumb(Icon.Galaxy, () => shell.Stage.GalaxyOverview());
        NodeBindings.BindText(_galaxy, shell.Localizer, () => L.Stage.Galaxy);
        // This chevron must stay the row's second child: FollowStage reaches it by index 1 to hide
        // it with the system control on the galaxy level.
        _crumbs.AddChild(Separator());
        _system = Crumb(Icon.Star, () => shell.Stage.Overview());
        // The code appears twice, as a button and as a label; FollowStage shows exactly one of
        // them when off the galaxy level.
        _system.Text = shell.Stage.StarSystem.Code;
        _systemCurrent = CurrentLabel(shell.Stage.StarSystem.Code);
        _crumbs.AddChild(_systemCurrent);  // current: rides just after the system control
        _separatorTwo = Separator();
        _crumbs.AddChild(_separatorTwo);
        _body = CurrentLabel("");
        _crumbs.AddChild(_body);

        Plate(_controlsSurface, _controls);
        ControlButton(Icon.Overview, () => shell.Run(ShellAction.Overview), () => L.Stage.Overview,
            ShellAction.Overview);
        ControlButton(Icon.Frame, () => shell.Run(ShellAction.FrameSelection), () => L.Stage.Frame, ShellAction.FrameSelection);
        ControlButton(Icon.TopDown, () => shell.Run(ShellAction.TopDownView), () => L.Stage.GalaxyLevel.TopDown,
            ShellAction.TopDownView);
        // Separators ignore the mouse so clicks on them fall through to the stage.
        _controls.AddChild(new VSeparator { MouseFilter = MouseFilterEnum.Ignore });
        ControlButton(Icon.Minus, () => shell.Run(ShellAction.ZoomOut), () => L.Stage.ZoomOut, ShellAction.ZoomOut);
        ControlButton(Icon.Plus, () => shell.Run(ShellAction.ZoomIn), () => L.Stage.ZoomIn, ShellAction.ZoomIn);
        _controls.AddChild(new VSeparator { MouseFilter = MouseFilterEnum.Ignore });
        // Folded into the pill, its own chrome gone: icon state drives the glyph.
        _collapse = new Button
        {
            Name = "CollapseAll",
            ThemeTypeVariation = Variations.ButtonChip,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            FocusMode = FocusModeEnum.All,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(0, 30),
        };
        _collapse.Pressed += () => shell.Run(ShellAction.CollapseAll);
        _controls.AddChild(_collapse);

        _hintSurface.Layer = SurfaceLayer.Hud;
        _hintSurface.Cut = Corners.TopLeft | Corners.BottomRight;
        _hintSurface.CutSize = 8;
        _hintSurface.Border = GamePalette.Line;
        _hintSurface.Name = "HintPlate";
        AddChild(_hintSurface);
        _hint.ThemeTypeVariation = Variations.TextLabel;
        _hint.MouseFilter = MouseFilterEnum.Ignore;
        _hint.Position = new Vector2(12, 6);
        // The fresh-scene cue, started by a stage step and cleared by any input the stage
        // receives. Translated, and regenerated with the shortcut sets it names.
        NodeBindings.BindText(_hint, shell.Localizer, () => L.Stage.Hint);
        _hintSurface.AddChild(_hint);

        NodeBindings.Bind(this, () =>
        {
            // Invalidation-regenerated text via the Shortcuts contribution's seam: the controller
            // subscribes, writes nothing. A chip already placed stays until the next placement.
            shell.Localizer.LocaleChanged += Refresh;
            shell.Host.ShortcutsChanged += Refresh;
        }, () =>
        {
            shell.Localizer.LocaleChanged -= Refresh;
            shell.Host.ShortcutsChanged -= Refresh;
        });
        // The events only fire on later changes, so the collapse button needs its text and tooltip
        // once here.
        Refresh();
    }

    /// <summary>The controller's second phase: once a pass knows where undocked windows lie, the
    /// pills shrink onto the area left between them — or hide, where none is left (worklist:
    /// Stage HUD reacts to closure).</summary>
    public void Sync(LogicalRect unobstructed, IReadOnlyList<LogicalRect> floating, bool collapsedAll, bool hidden)
    {
        _area = unobstructed;
        _floating = floating;
        Visible = !hidden;  // the backdrop ignores input whether shown or not
        // The glyph follows the state passed in here, while the text and tooltip come from
        // Layout.CollapsedAll in Refresh.
        _collapse.Icon = Icons.Get(collapsedAll ? Icon.RestoreAll : Icon.CollapseAll, 16);
        Refresh();
        Place();
    }

    /// <summary>Mirror one stage's observable facts. Reads, writes nothing back.</summary>
    public void FollowStage()
    {
        // Requires Build to have run; _shell is only set there.
        StageHost host = _shell!.Stage;
        StageLevel level = host.Level;
        int focus = host.Focus.Index;
        if (level == _level && focus == _focus)
            return;  // the hint line itself changes every update: only a real change counts
        _level = level;
        _focus = focus;
        bool span = level != StageLevel.Galaxy;
        bool onBody = level == StageLevel.Body && host.Focus.IsBody;
        // On a body the system code becomes a button that jumps back; on the system level the same
        // code shows as a plain label; on the galaxy level neither shows.
        _system.Visible = span && onBody;  // a jump destination while on one
        _systemCurrent.Visible = span && !onBody;  // the current location otherwise
        _separatorTwo.Visible = onBody;
        _body.Visible = onBody;
        ((Control)_crumbs.GetChild(1)).Visible = span;  // the system's chevron follows its control
        if (onBody)
            _body.Text = host.CodeOf(host.Focus);
        // Checked on every real level or focus change; once input arrives the chip stays hidden.
        _hintSurface.Visible = !host.HadInput;  // until the stage receives any input at all
        // Visibility changing the pill's width must re-fit it, which pointer movement happens to
        // do but a step and a Cut-Tree deactivation do not.
        Place();
    }

    /// <summary>The Collapse all toggle's glyph and hover text. Reads, writes nothing back.</summary>
    private void Refresh()
    {
        bool collapsedAll = _shell!.Layout.CollapsedAll;
        // The collapsed-all state first (M008, "by the Shortcut Editor" -- translated alongside
        // it); the shortcut beside it (M009, Global or Region -- this is global).
        string action = _shell.Text(collapsedAll ? L.Shell.RestoreAll : L.Shell.CollapseAll);
        _collapse.Text = action;  // names the state: the glyph alone carried none (M008)
        // Region and global labels can match, so Distinct keeps one; empty labels are dropped, and
        // if both are empty the joined key text is empty.
        _collapse.TooltipText = _shell.WithKeys(action, string.Join(" · ", new[]
        {
            _shell.Shortcuts.Label(ShellAction.CollapseAll, ShortcutScope.Stage),
            _shell.Shortcuts.Label(ShellAction.CollapseAll, ShortcutScope.Window),
        }.Where(keys => keys.Length > 0).Distinct(StringComparer.Ordinal)));
        // A new label changes the button's minimum width; placing on a later idle frame lets the
        // row remeasure first, and also covers the call from Build before any area is known.
        Callable.From(Place).CallDeferred();
    }

    /// Centred on the visible area: upward it meets the hint line, downward it meets the floor
    /// its declaration sits on — so undocking a neighbour widens the span (worklist U3).
    private void Place()
    {
        if (_area.IsEmpty)
            return;  // the declaration precedes the first pass: nothing to centre toward yet
        Fit(_crumbSurface, _crumbs);
        // The hint chip is the other end of the floor line, so the centre accounts for its size
        // before either is placed (worklist L269: adaptive left-right lateral fit).
        Vector2 hintSize = _hint.GetMinimumSize();
        // The extra 24 and 12 match the label's 12/6 offset, giving equal padding on every side.
        _hintSurface.Size = new Vector2(hintSize.X + 24, hintSize.Y + 12);
        // The surfaces carry no extent of their own: a pill only takes one from its child's
        // minimum, and nothing had completed that yet at collapse time (hence the deferred pass).
        Fit(_controlsSurface, _controls);
        // The breadcrumb pill sits at the area's top-left corner inset by the margin, independent
        // of floating windows.
        _crumbSurface.Position = new Vector2((float)_area.X + Margin, (float)_area.Y + Margin);
        // With an area from y 0 to 800 and a 38px control pill, floor = 800 - 16 - 38 = 746; with
        // a 30px hint chip, lift = 746 - (8 + 30) = 708.
        float floor = (float)_area.Bottom - Margin - _controlsSurface.Size.Y;
        float lift = floor - (Gap + _hintSurface.Size.Y);
        // Both pills share one centre, so the span sought must fit the wider of the two.
        float width = Math.Max(_controlsSurface.Size.X, _hintSurface.Size.X);
        // CentredLeft returns a left edge for the given width; adding half the width turns it into
        // the shared centre.
        float centre = (float)(OpenSpan.CentredLeft(_area, lift, floor + _controlsSurface.Size.Y,
            width, _floating, gap: Gap) + width / 2);
        _controlsSurface.Position = new Vector2(centre - _controlsSurface.Size.X / 2, floor);
        _hintSurface.Position = new Vector2(centre - _hintSurface.Size.X / 2, lift);
    }

    /// The surface hugs its row exactly: the row's offsets ride inside it at the margins' own
    /// origin (worklist: pill widths under-measured).
    private static void Fit(GlassSurface surface, HBoxContainer row)
    {
        // Without a reset the row keeps its previous, larger size after crumbs are hidden, and the
        // pill would not shrink.
        row.ResetSize();
        Vector2 size = row.GetCombinedMinimumSize();
        // With the extra 12 and 8 below, this offset leaves 6px left and right and 4px top and
        // bottom.
        row.Position = new Vector2(6, 4);  // the surface paints a 6/4 budget that is not the row's
        row.Size = size;
        surface.Size = new Vector2(size.X + 12, size.Y + 8);
    }

    private void Plate(GlassSurface surface, HBoxContainer row)
    {
        surface.Layer = SurfaceLayer.Hud;
        surface.Cut = Corners.TopLeft | Corners.BottomRight;
        surface.CutSize = 8;
        surface.Border = GamePalette.LineStrong;
        // The plate itself passes clicks through; only the buttons inside take them.
        surface.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(surface);
        row.MouseFilter = MouseFilterEnum.Ignore;
        row.AddThemeConstantOverride("separation", 2);
        surface.AddChild(row);
    }

    private Button Crumb(Icon icon, Action pressed)
    {
        Button button = new()
        {
            ThemeTypeVariation = Variations.ButtonChip,
            Icon = Icons.Get(icon, 14),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(0, 28),
        };
        button.Pressed += pressed;
        _crumbs.AddChild(button);
        return button;
    }

    /// The current location's label: heavier than a shortcut and plainly not one, but the same
    /// small pill height so the control pill stands a hair taller (worklist F123).
    private Label CurrentLabel(string text)
    {
        Label label = new()
        {
            Text = text,
            ThemeTypeVariation = Variations.TextMono,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(0, 28),
        };
        label.AddThemeColorOverride("font_color", GamePalette.Text);
        label.AddThemeConstantOverride("line_spacing", 0);
        StyleBoxEmpty padding = new() { ContentMarginLeft = 6, ContentMarginRight = 8 };
        label.AddThemeStyleboxOverride("normal", padding);
        return label;
    }

    private Label Separator()
    {
        Label label = new()
        {
            Text = "›",
            ThemeTypeVariation = Variations.TextLabel,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeColorOverride("font_color", GamePalette.TextMuted);
        return label;
    }

    /// A plate control whose current shortcut completes its tooltip and is recomputed with
    /// locale (worklist F153).
    private void ControlButton(Icon icon, Action pressed, Func<Msg> name, ShellAction action)
    {
        Button button = new()
        {
            ThemeTypeVariation = Variations.ButtonIcon,
            Icon = Icons.Get(icon, 18),
            IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(30, 30),
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        button.Pressed += pressed;
        // Rebuilt from the name and action on each locale or shortcut change, so the tooltip never
        // keeps an old key.
        void Tip() => button.TooltipText = _shell!.WithKeys(_shell.Text(name()), action, ShortcutScope.Stage);
        Tip();
        NodeBindings.Bind(button, () =>
        {
            _shell!.Localizer.LocaleChanged += Tip;
            _shell.Host.ShortcutsChanged += Tip;
        }, () =>
        {
            _shell!.Localizer.LocaleChanged -= Tip;
            _shell.Host.ShortcutsChanged -= Tip;
        });
        _controls.AddChild(button);
    }
}
