using System;
using Godot;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Localization;

namespace AlteTor.Game.Kit;

/// <summary>
/// One labelled field: a caption, the input that receives the value and,
/// under it, either the reason the value has not been accepted or a help
/// sentence. While there is a reason the help sentence is hidden.
/// A view that needs the shown answer written again calls
/// <see cref="Refresh"/>.
/// </summary>
public partial class KitFormField : VBoxContainer
{
    private readonly Func<UiText> _label;
    private readonly Func<UiText> _hint;
    private readonly Func<string, Msg?> _rule;
    private readonly Label _title;
    private readonly Label _hintLabel;
    private readonly HBoxContainer _error;
    private readonly Label _errorLabel;
    private Localizer _localizer;

    /// <summary>
    /// The input's own error is asked first, and the rule only where the
    /// input has none. Without a help sentence the input's own
    /// <see cref="IKitField.OwnHint"/> is used.
    /// </summary>
    public KitFormField(Func<UiText> label, IKitField input,
        Func<string, Msg?> rule = null, Func<UiText> hint = null)
    {
        _label = label ?? throw new ArgumentNullException(nameof(label));
        Input = input ?? throw new ArgumentNullException(nameof(input));
        _rule = rule;
        _hint = hint ?? input.OwnHint;

        Name = "FormField";
        ThemeTypeVariation = Variations.GapXs;
        // The input's own check comes first; the rule is asked only where
        // the input has nothing to say.
        Validation = new FieldValidation(value => Input.OwnError() ?? _rule?.Invoke(value));

        _title = KitText.Make(TextStyle.Label, label);
        _title.Name = "Label";
        // Releasing the left mouse button over the title moves focus to
        // its input.
        _title.MouseFilter = MouseFilterEnum.Stop;
        _title.GuiInput += e =>
        {
            if (e is InputEventMouseButton press && !press.Pressed
                && press.ButtonIndex == MouseButton.Left)
            {
                Input.FocusTarget.GrabFocus();
            }
        };

        // An input that carries its own caption needs no title above it.
        _title.Visible = !input.CarriesItsLabel;
        AddChild(_title);

        // The input must also be a Control; any other implementation of IKitField fails this cast
        // when the field is built.
        var control = (Control)input;
        control.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(control);

        _hintLabel = new Label
        {
            ThemeTypeVariation = Variations.TextHint,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _hintLabel.Name = "Hint";
        // The help line takes no mouse events of its own.
        _hintLabel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_hintLabel);

        _error = new HBoxContainer
        {
            Name = "Error",
            ThemeTypeVariation = Variations.GapXs,
            Visible = false,
        };
        // ShrinkBegin keeps the glyph beside the first line of a reason that wraps over several
        // lines, rather than centred against all of them.
        var glyph = new KitIcon(Icon.Error, 16, ThemeKeys.Negative)
        {
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _error.AddChild(glyph);
        _errorLabel = new Label
        {
            ThemeTypeVariation = Variations.TextNegative,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _error.AddChild(_errorLabel);
        AddChild(_error);

        // The input's changes and its losing focus both feed the one
        // validation.
        input.Changed += () => Validation.Changed(Input.Value);
        input.Left += () => Validation.Left(Input.Value);
        Validation.ShownChanged += Present;

        // This is the only place the localizer is stored; every later Present resolves text with
        // it.
        this.BindLocale(localizer =>
        {
            _localizer = localizer;
            Present();
        });
    }

    /// <summary>An uncaptioned field over a text input.</summary>
    public KitFormField() : this(() => default, new KitTextInput(), null)
    {
    }

    /// <summary>The control that receives the value.</summary>
    public IKitField Input { get; }

    /// <summary>
    /// The check behind the shown reason: the input's own error, or the
    /// rule's where the input has none.
    /// </summary>
    public FieldValidation Validation { get; }

    /// <summary>
    /// The reason on screen, in words, or no answer at all while there
    /// is none.
    /// </summary>
    public string ShownError => _error.Visible ? _errorLabel.Text : null;

    /// <summary>The help sentence on screen, or none where it is out.</summary>
    public string ShownHint => _hintLabel.Visible ? _hintLabel.Text : null;

    /// <summary>
    /// Writes the current reason or help sentence again.
    /// </summary>
    public void Refresh() => Present();

    private void Present()
    {
        // Present can run through ShownChanged before the locale binding has stored a localizer;
        // with none there is nothing to resolve, so it returns, and the binding's own call to
        // Present writes the first answer.
        if (_localizer == null)
        {
            return;
        }

        Msg? shown = Validation.Shown;
        var error = shown is Msg reason ? _localizer.Text(reason) : null;
        // An empty help text counts as none, so the hint line is hidden instead of leaving a blank
        // row under the input.
        var hint = _hint?.Invoke() is UiText text && !text.IsEmpty
            ? text.Resolve(_localizer)
            : null;

        // Labels get an empty string, never null; visibility alone marks whether a reason or help
        // sentence is present, which is what ShownError and ShownHint read.
        _errorLabel.Text = error ?? "";
        _error.Visible = error != null;
        _hintLabel.Text = hint ?? "";
        _hintLabel.Visible = error == null && hint != null;
        // The input's invalid look follows the visible reason exactly, so the two never disagree.
        Input.ShowInvalid(error != null);
        // The input is described by its caption and by the reason, or
        // else the help sentence.
        Input.Describe(_label().Resolve(_localizer), error ?? hint ?? "");
    }
}
