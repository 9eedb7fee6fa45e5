using System;
using AlteTor.Localization;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>A named, removable value — a serial number, say.</summary>
/// <remarks>
/// Not a <c>Button</c>: a tag is a value the user holds, not a command, so the display and an
/// optional remove control are separate children rather than one control with a flag. Display-only
/// when constructed without a remove action — a node found present can be hidden, never removed
/// (workspace rule 29).
///
/// Two texts — the tag's value and the remove button's <em>action phrase</em> — each from its own
/// key; the button's own text is its composed accessible name (see <see cref="KitButton"/>), and
/// the value is the <em>object</em>, where <c>Remove {serial}</c> as one key would freeze the
/// value into a string.
/// </remarks>
public partial class KitTag : PanelContainer
{
    private readonly Func<UiText> _text;
    private readonly Label _label = new()
    {
        ThemeTypeVariation = Variations.TextTag,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <param name="text">The value, against <see cref="Localizer.Current"/>; re-read on a language change.</param>
    /// <param name="removed">If given, the tag gets a remove control relaying to it.</param>
    public KitTag(Func<UiText> text, Action? removed = null)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));

        ThemeTypeVariation = Variations.Tag;
        // The panel, row and label all ignore the mouse, so the remove button is the only part of
        // a tag that takes clicks.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;

        HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Ignore, ThemeTypeVariation = Variations.GapHair };
        _label.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(_label);
        if (removed is not null)
        {
            // The direct parent IS the notch: GapHair above zeroes the row's separation so the
            // pill's scoped corners fuse the remove control to solid-hair — joined, not fogged.
            Remove = new KitButton(ButtonKind.Icon, () => L.Kit.Tag.Remove(_label.Text), Icon.Close) { Small = true };
            // The tag never removes itself: pressing only calls the caller's action, which decides
            // what happens to the node.
            Remove.Pressed += removed;
            row.AddChild(Remove);
        }

        AddChild(row);
        KitBindings.BindLocale(
            this,
            localizer =>
            {
                // Only the value is refreshed here; the remove button resolves its own phrase
                // through its own binding.
                _label.Text = _text().Resolve(localizer);
            });
    }

    /// <summary>Empty and display-only.</summary>
    public KitTag() : this(() => default) { }

    /// <summary>The remove control, present only if a remove action was given.</summary>
    public KitButton? Remove { get; }

    /// <summary>The value as currently shown.</summary>
    public string Shown => _label.Text;
    /// <inheritdoc cref="KitSegment.Uppercase"/>
    public bool Uppercase { get => _label.Uppercase; set => _label.Uppercase = value; }
}
