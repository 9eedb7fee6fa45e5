using System;
using Godot;
using AlteTor.Game.Theme;

namespace AlteTor.Game.Kit;

/// <summary>
/// One key, for a hint that names one, drawn in the theme's key style.
/// </summary>
public partial class KitKbd : PanelContainer
{
    private readonly Func<UiText> _text;
    private readonly Label _label = new()
    {
        ThemeTypeVariation = Variations.TextKbd,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public KitKbd(Func<UiText> text)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));
        Name = "Kbd";
        ThemeTypeVariation = Variations.Kbd;
        MouseFilter = MouseFilterEnum.Ignore;
        // Neither the badge nor its label takes mouse events, so the key never catches clicks
        // meant for what lies under it.
        _label.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_label);

        // Resolved again whenever the locale changes.
        this.BindLocale(localizer => _label.Text = _text().Resolve(localizer));
    }

    public KitKbd() : this(() => default)
    {
    }

    /// <summary>The key's caption, resolved in the shown locale.</summary>
    public string Shown => _label.Text;
}
