using System;
using AlteTor.App.Shell;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using Godot;
using IconName = AlteTor.Game.Theme.Icon;

namespace AlteTor.Game.Kit;

/// <summary>
/// One activatable row of a menu: a plain <see cref="Button"/> carrying its model, with its
/// label, state and icon, and the chevron and shortcut drawn at its right edge.
/// </summary>
/// <remarks>
///     <para>
///         The model lives here, so what the row shows and what choosing it does are one answer,
///         and whether the model is disabled decides both at once. The chevron and the shortcut
///         are drawn at the button's own edge, inside the margins of its stylebox.
///     </para>
///     <para>
///         The stylebox keeps its own margins, so every face paints at exactly the edge the
///         theme gives it, and the minimum width is widened by what is drawn there.
///     </para>
/// </remarks>
public partial class KitMenuItem : Button
{
    /// <summary>The side of the icon and the chevron.</summary>
    private const int MarkSize = 16;

    /// <summary>The states the resting theme has a text color for.</summary>
    private static readonly StringName[] TextStates = [
        ThemeItems.FontColor, ThemeItems.FontHoverColor, ThemeItems.FontFocusColor,
        ThemeItems.FontPressedColor, ThemeItems.FontHoverPressedColor,
        ThemeItems.IconNormalColor, ThemeItems.IconHoverColor, ThemeItems.IconFocusColor,
        ThemeItems.IconPressedColor,
    ];

    /// <summary>The blank the model icon's place holds while nothing is checked.</summary>
    private static ImageTexture? _blank;

    private readonly MenuEntry _entry;
    private readonly TextLine _shortcut = new();
    private string _shortcutText = "";

    /// <summary><c>true</c> while the row is being rewritten, so the write answers once.</summary>
    private bool _refreshing;

    /// <summary>Builds the row's button around its model.</summary>
    public KitMenuItem( MenuEntry entry )
    {
        // A null model throws here; the parameterless constructor passes a fresh MenuEntry
        // instead.
        _entry = entry ?? throw new ArgumentNullException( nameof( entry ) );
        ThemeTypeVariation = Variations.MenuItem;
        FocusMode = FocusModeEnum.All;
        Alignment = HorizontalAlignment.Left;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // The row acts on release, so a press dragged off the row before letting go does nothing.
        ActionMode = ActionModeEnum.Release;

        KitBindings.BindLocale(
            this,
            Refresh );
    }

    /// <summary>Builds the empty row the engine's instancing needs.</summary>
    public KitMenuItem()
        : this( new() )
    {
    }

    /// <summary>The model the row runs.</summary>
    public MenuEntry Entry => _entry;

    /// <summary>Whether the model is disabled: the row stays focusable, but choosing it does nothing.</summary>
    public bool Off => _entry.Disabled is not null;

    /// <summary>Rewrites the row when its theme or its visibility changes while it is in the tree.</summary>
    public override void _Notification( int what )
    {
        // The shortcut's font and the row's height come from the theme, so they are read again.
        if( what is (int)NotificationThemeChanged or (int)NotificationVisibilityChanged )
        {
            // AppHost.Of reads the host from the tree above, so a row outside the tree has nothing
            // to refresh from.
            if( IsInsideTree() )
            {
                Refresh( AppHost.Of( this ).Localizer );
            }
        }
    }

    /// <summary>Draws the chevron and the shortcut over the drawn state, at the button's own edge.</summary>
    public override void _Draw()
    {
        // The same stylebox the button paints its resting face with, so the marks keep to its
        // right margin.
        StyleBox normal = GetThemeStylebox( ThemeItems.Normal );
        // Marks are laid out leftward from this edge. With a width of 200 and a right margin of 8,
        // they start at 192.
        float right = Size.X - normal.GetMargin( Side.Right );

        Color muted = Off ?
            GetThemeColor( ThemeItems.FontDisabledColor )
            : GetThemeColor( ThemeKeys.Muted, ThemeKeys.Palette );

        if( _entry.Submenu is not null )
        {
            Texture2D chevron = Icons.Get( IconName.ChevronRight, MarkSize );

            // The chevron takes the rightmost MarkSize, then one gap, and the shortcut ends where
            // that leaves off. With right at 192 and a gap of 4, the chevron sits at 176 and the
            // shortcut ends at 172.
            right -= MarkSize;
            DrawTextureRect(
                chevron,
                new( right, ( Size.Y - MarkSize ) / 2, MarkSize, MarkSize ),
                false,
                muted );
            right -= Gap();
        }

        if( _shortcutText.Length > 0 )
        {
            // The real font's width, not an estimate: the row's width was measured in the same
            // unit.
            Vector2 width = _shortcut.GetSize();
            // Right-aligned to what is left of the edge and centred vertically by the line's own
            // measured height.
            _shortcut.Draw( GetCanvasItem(), new( right - width.X, ( Size.Y - width.Y ) / 2 ), muted );
        }
    }

    /// <summary>Rewrites the row, once even when the write itself announces a change.</summary>
    /// <param name="localizer">The language the strings are read in.</param>
    private void Refresh( AlteTor.Localization.Localizer localizer )
    {
        // Apply adds and removes theme overrides, which can raise a theme change back into
        // _Notification and so into Refresh; this flag stops that second pass.
        if( _refreshing )
        {
            return;
        }

        _refreshing = true;
        try
        {
            Apply( localizer );
        }
        finally
        {
            // Cleared even when Apply throws, so one failure does not block every later refresh.
            _refreshing = false;
        }
    }

    /// <summary>Applies the row's label, state, icon, tooltip, shortcut and size.</summary>
    /// <param name="localizer">The language the strings are read in.</param>
    private void Apply( AlteTor.Localization.Localizer localizer )
    {
        string resolved = _entry.Label().Resolve( localizer );

        Text = resolved;
        this.AccessibilityName = resolved;

        // A disabled row takes the resting theme's own disabled color in every state, the
        // pressed and hover states included.
        bool locked = _entry.Disabled is not null;

        foreach( StringName state in TextStates )
        {
            if( locked )
            {
                // FontDisabledColor is not among TextStates, so this always reads the theme's
                // value, never one of these overrides.
                AddThemeColorOverride( state, GetThemeColor( ThemeItems.FontDisabledColor ) );
            }
            else
            {
                // Removing the override hands each state back to the theme once the row is enabled
                // again.
                RemoveThemeColorOverride( state );
            }
        }

        // The pointer shows that the row turns the click away.
        MouseDefaultCursorShape = locked ? CursorShape.Forbidden : CursorShape.PointingHand;

        // A checkable row shows the check or a blank of the same size, so its label keeps its
        // place whether or not it is checked; any other row shows the model's icon, if any.
        Texture2D? leading = _entry.Checked is null
            ? _entry.Icon is { } picture ? Icons.Get( picture, MarkSize ) : null
            : _entry.Checked() ? Icons.Get( IconName.Check, MarkSize ) : BlankMark;

        Icon = leading;

        // A disabled row answers why it does nothing.
        KitTooltip.Set( this, () => _entry.Disabled.GetValueOrDefault() );

        // An empty string means no shortcut; drawing and width both test its length.
        _shortcutText = _entry.Shortcut?.Label( ShellInput.IsMac ) ?? "";
        // Cleared first so a rewrite replaces the old shortcut rather than appending to it.
        _shortcut.Clear();

        if( _shortcutText.Length > 0 )
        {
            _shortcut.AddString(
                _shortcutText,
                GetThemeFont( ThemeItems.Font, Variations.TextShortcut ),
                GetThemeFontSize( ThemeItems.FontSize, Variations.TextShortcut ) );
        }

        // Zero before measuring, so the minimum read is the button's own rather than the last
        // one set; the shortcut's width is measured with the real font.
        CustomMinimumSize = Vector2.Zero;

        // With a 40-wide shortcut, a gap of 4 and a submenu, this adds 40 + 8 + 16 + 4 = 68.
        float extra = ( _shortcutText.Length > 0 ? _shortcut.GetSize().X + 2 * Gap() : 0 )
            + ( _entry.Submenu is null ? 0 : MarkSize + Gap() );

        // The height is the kit's control height, whatever the button's own minimum height is.
        CustomMinimumSize = new(
            GetMinimumSize().X + extra,
            GetThemeConstant( ThemeKeys.ControlHeight, ThemeKeys.Kit ) );

        // _Draw reads _shortcutText and _shortcut, so it is run again after they change.
        QueueRedraw();
    }

    /// <summary>The separation, as the theme holds it.</summary>
    private float Gap() => GetThemeConstant( ThemeItems.HSeparation );

    /// <summary>Gets the blank mark, made once.</summary>
    /// <remarks>
    /// A fresh image per open would be one Godot object per open, since nothing here retires
    /// the texture.
    /// </remarks>
    private static ImageTexture BlankMark =>
        _blank ??= ImageTexture.CreateFromImage( Image.CreateEmpty( MarkSize, MarkSize, false, Image.Format.Rgba8 ) );
}
