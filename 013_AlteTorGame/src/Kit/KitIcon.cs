using Godot;
using AlteTor.Game.Theme;

namespace AlteTor.Game.Kit;

/// <summary>
/// One icon from the theme's set, drawn at a fixed pixel size. Tinted by a
/// theme role rather than a colour, so a theme change repaints it.
/// </summary>
public partial class KitIcon : TextureRect
{
    private Icon _icon;
    private StringName _role;

    public KitIcon(Icon icon, int size = 20, StringName role = null)
    {
        _icon = icon;
        // No tint is set here; the first one comes from the enter-tree notification.
        _role = role;
        PixelSize = size;
        StretchMode = StretchModeEnum.KeepCentered;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The minimum size reserves the full square at the requested size, whatever the texture's
        // own size.
        Texture = Icons.Get(icon, size);
        CustomMinimumSize = new Vector2(size, size);
    }

    /// <summary>An icon to be given a glyph before it is shown.</summary>
    public KitIcon() : this(Icon.Help)
    {
    }

    /// <summary>The size the icon's texture is fetched at.</summary>
    public int PixelSize { get; }

    /// <remarks>
    /// Setting the glyph redraws the texture at <see cref="PixelSize"/>.
    /// </remarks>
    public Icon Glyph
    {
        get => _icon;
        set
        {
            _icon = value;
            Texture = Icons.Get(value, PixelSize);
        }
    }

    /// <summary>
    /// A theme role, never a hex. Without one the icon takes the label
    /// font colour.
    /// </summary>
    public StringName Role
    {
        get => _role;
        set
        {
            _role = value;
            // A role set while the icon is out of the tree is applied again when it enters.
            Tint();
        }
    }

    public override void _Notification(int what)
    {
        // Theme colours resolve only inside the tree and change with the theme, so the tint is
        // applied again on entering and after every theme change.
        if (what == NotificationThemeChanged
            || what == NotificationEnterTree)
        {
            Tint();
        }
    }

    private void Tint() => SelfModulate = _role == null
        ? GetThemeColor(ThemeItems.FontColor, "Label")
        : GetThemeColor(_role, ThemeKeys.Palette);
}
