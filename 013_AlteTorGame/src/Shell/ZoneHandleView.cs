using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>The handle an edge reduces to — marks an available zone and reopens it.</summary>
/// <remarks>
/// One per zone, because a zone reopens from its own edge rather than through any drag.
/// Hover draws the line in Accent and the cursor shows a pointing hand, which is how a
/// collapsed dock announces that its content can come back; focus draws its own ring so
/// keyboard users can see which handle they are on.
/// </remarks>
public partial class ZoneHandleView : Control
{
    private ShellContext _shell;
    private readonly ReleaseClick _click = new();
    private readonly List<TextureRect> _icons = new();
    private bool _hover;
    /// <summary>
    /// Holds the full tab count, not just the icons shown, so the tooltip reports every panel even
    /// past the eight drawn.
    /// </summary>
    private int _count;

    public ZoneSide Side { get; private set; }

    /// <summary>Installs a handle on one edge; its content is synced separately because a handle carries no tab state of its own.</summary>
    public void Build(ShellContext shell, ZoneSide side)
    {
        _shell = shell;
        Side = side;
        Name = $"Handle {side}";
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // _Draw reads HasFocus() and _hover, so each change of either must queue a redraw or the
        // ring and tint go stale.
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };

        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Translate,
            () => shell.Localizer.LocaleChanged -= Translate);
    }

    /// <summary>Mirrors the zone's tabs as a short column of their own content icons.</summary>
    /// <remarks>
    /// An empty handle says only "something is here"; the icons keep every panel's identity
    /// visible while it is folded away, which is what makes a collapse worth doing rather than
    /// merely tidying. The stack is built by position rather than with a stack container,
    /// because four edges need four different orientations and a container decides only one.
    /// </remarks>
    public void Sync(IReadOnlyList<Tab> tabs)
    {
        // QueueFree is deferred, so the list is cleared now and the new icons can be added in the
        // same call.
        foreach (TextureRect R in _icons) R.QueueFree();
        _icons.Clear();
        // Set before Translate below, which reads it.
        _count = tabs.Count;

        // Left and Right handles stack icons vertically; Top and Bottom lay them out horizontally.
        bool Column = Side is ZoneSide.Left or ZoneSide.Right;
        // At most eight icons are shown; the rest are counted only in the tooltip.
        for (int I = 0; I < tabs.Count && I < 8; I++)
        {
            TextureRect Icon = new()
            {
                Texture = Icons.Get(Icons.For(PanelCatalog.KindOf(tabs[I].Address).Icon), 12),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SelfModulate = GamePalette.TextSecondary,
                MouseFilter = MouseFilterEnum.Ignore,
                Size = new Vector2(12f, 12f),
                Position = Column
                    ? new Vector2(1f, 16 + I * 22)
                    : new Vector2(16 + I * 22, 1f),
            };
            _icons.Add(Icon);
            AddChild(Icon);
        }

        Translate();
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        bool Handled = _click.Handle(this, @event, () =>
        {
            // A click only ever expands the zone; it never collapses it.
            _shell.Layout.SetZoneCollapsed(Side, false);
        });
        // Only a handled click is consumed, so other input still propagates.
        if (Handled) AcceptEvent();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size),
            GamePalette.WithAlpha(GamePalette.SurfaceOverStage, _hover ? 0.98f : 0.9f), true);

        // The focus rectangle is inset, not edge-to-edge: an edge-hugging handle's ring would
        // straddle the stage boundary it sits against and read as a second line of chrome.
        if (HasFocus()) DrawRect(new Rect2(Vector2.One, Size - 2 * Vector2.One),
            GamePalette.Accent, false, 2f);

        Color Tint = _hover ? GamePalette.Accent : GamePalette.LineStrong;
        switch (Side)
        {
            // Half-pixel offsets keep each 1px line on a single pixel row or column instead of
            // blurred across two.
            case ZoneSide.Left: DrawLine(new Vector2(0.5f, 0), new Vector2(0.5f, Size.Y), Tint, 1f); break;
            case ZoneSide.Right: DrawLine(new Vector2(Size.X - 0.5f, 0), new Vector2(Size.X - 0.5f, Size.Y), Tint, 1f); break;
            case ZoneSide.Bottom: DrawLine(new Vector2(0, Size.Y - 0.5f), new Vector2(Size.X, Size.Y - 0.5f), Tint, 1f); break;
            // Top falls through to the default.
            default: DrawLine(new Vector2(0, 0.5f), new Vector2(Size.X, 0.5f), Tint, 1f); break;
        }
    }

    /// <summary>Tooltip that names how many panels the handle holds.</summary>
    private void Translate()
    {
        TooltipText = _shell.Text(L.Zone.Handle(_count));
    }
}
