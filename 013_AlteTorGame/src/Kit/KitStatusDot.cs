using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// A status marker and what it says, side by side: the coloured dot every
/// status strip carries, kept in one place.
/// </summary>
public partial class KitStatusDot : HBoxContainer
{
    private readonly StatusMark _mark = new();
    private readonly Label _label = new()
    {
        ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextLabel,
    };

    // The text the label shows, resolved again whenever the language changes.
    private System.Func<UiText> _text;
    private Status _status;

    public KitStatusDot(Status status, System.Func<UiText> text)
    {
        _status = status;
        _mark.Status = status;
        _text = text ?? throw new System.ArgumentNullException(nameof(text));
        ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapXs;
        MouseFilter = MouseFilterEnum.Ignore;
        _label.MouseFilter = MouseFilterEnum.Ignore;
        _label.VerticalAlignment = VerticalAlignment.Center;
        AddChild(_mark);
        AddChild(_label);

        // The label is resolved again on every language change.
        KitBindings.BindLocale(this, _ => Refresh());
    }

    /// <summary>
    /// A neutral status with an empty text.
    /// </summary>
    public KitStatusDot() : this(Status.Neutral, () => default)
    {
    }

    public Status Status
    {
        get => _status;
        set
        {
            _status = value;
            // Only the mark follows the status; the label's text does not depend on it.
            _mark.Status = value;
        }
    }

    public System.Func<UiText> Text
    {
        get => _text;
        set { _text = value; Refresh(); }
    }

    /// <summary>What the label says now, for tests and screens.</summary>
    public string Shown => _label.Text;

    private void Refresh()
    {
        // The localizer is looked up only inside the tree. Before that, the label keeps the text
        // it had.
        if (IsInsideTree())
        {
            _label.Text = _text().Resolve(AppHost.Of(this).Localizer);
        }
    }
}
