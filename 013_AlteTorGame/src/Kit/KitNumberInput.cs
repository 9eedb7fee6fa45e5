using System;
using AlteTor.App.Kit;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// The control that puts <see cref="NumberEntry"/>'s rules into a window: a text cell, the
/// reading of what the cell holds beside it and, where the rules offer it, a <c>Max</c> button
/// that fills in the largest number they accept.
/// </summary>
/// <remarks>
///     <para>
///         The rules themselves are a pure model; this component is only the window they are
///         presented in, and every value it reports is a double.
///     </para>
///     <para>
///         The owner acts on <see cref="Changed"/> and <see cref="ValueChanged"/> while the
///         number is edited. <see cref="Left"/> is the commit, raised when the cell lets go, after
///         the entry has rewritten the cell in its own form.
///     </para>
/// </remarks>
public partial class KitNumberInput : HBoxContainer, IKitField
{
    private readonly KitTextInput _field = new();
    private readonly KitButton? _maximum;
    private readonly NumberEntry _entry;

    /// <summary>The reading of what the cell holds, against the same rules.</summary>
    private readonly Label _understood = new()
    {
        ThemeTypeVariation = Variations.TextHint,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private Localizer? _localizer;

    /// <summary>Builds the control.</summary>
    /// <param name="rules">What the control accepts.</param>
    /// <param name="value">The value it opens on, or null for an empty cell.</param>
    public KitNumberInput( NumberRules rules, double? value = null )
    {
        ArgumentNullException.ThrowIfNull( rules );

        _entry = new( rules, value );

        Name = "NumberInput";
        ThemeTypeVariation = Variations.GapSm;

        _field.Name = nameof( Field );
        _field.Alignment = HorizontalAlignment.Right;
        _field.SizeFlagsHorizontal = SizeFlags.Fill;
        // 120 is a floor for the cell's width.
        _field.CustomMinimumSize = new( 120, 0 );

        // The wheel is passed on to the list the field sits in, so the list still scrolls
        // while the pointer is over the cell.
        _field.MouseForcePassScrollEvents = true;

        AddChild( _field );

        _understood.MouseFilter = MouseFilterEnum.Ignore;
        _understood.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild( _understood );

        // The Max button exists only when the rules both offer it and hold a maximum. Otherwise
        // _maximum stays null and Off and DisabledReason skip it.
        if( rules.OffersMaximum )
        {
            if( rules.Maximum is not null )
            {
                _maximum = new( ButtonKind.Ghost, () => L.Kit.Number.Maximum )
                {
                    Name = "Maximum",
                };

                // Read when the hint is shown, with the language then in force.
                _maximum.Hint = () => _localizer is null
                    ? default(UiText)
                    : UiText.Verbatim( _entry.FillMaximumHint( _localizer ) ?? "" );

                _maximum.Pressed += () =>
                    {
                        // A press before a language is bound does nothing, and the cell is
                        // rewritten only when FillMaximum reports a change.
                        if( _localizer is not null && _entry.FillMaximum( _localizer ) )
                        {
                            Write();
                        }
                    };

                AddChild( _maximum );
            }
        }

        _field.TextChanged += Edited;

        _field.Left += () =>
            {
                if( _localizer is not null )
                {
                    // The entry rewrites its text in its own form first, so the owner reads the
                    // rewritten cell when Left fires. The rewrite itself is not reported as a
                    // change.
                    _entry.Show( _localizer );
                    Write( notify: false );
                }

                // Raised even before a language is bound, so the owner still gets its commit.
                Left?.Invoke();
            };

        _field.Submitted += () => Submitted?.Invoke();
        _field.GuiInput += Stepped;

        KitBindings.BindLocale(
            this,
            localizer =>
                {
                    // A language switch rewrites the cell in the new language's form without
                    // reporting a value change.
                    _localizer = localizer;
                    _entry.Show( localizer );
                    Write( notify: false );
                } );
    }

    /// <summary>The empty control the engine's instancing needs.</summary>
    public KitNumberInput()
        : this( new() )
    {
    }

    /// <summary>When the value may have changed, revalidation included.</summary>
    public event Action? Changed;

    /// <summary>When the editor lets go, which is when a value is committed to the document.</summary>
    public event Action? Left;

    /// <summary>When Return is pressed.</summary>
    public event Action? Submitted;

    /// <summary>When the value has changed, with the value it now holds.</summary>
    public event Action<double?>? ValueChanged;

    /// <summary>The cell.</summary>
    public KitTextInput Field => _field;

    /// <summary>The button that fills in the largest value, when the rules offer one.</summary>
    public KitButton? MaximumButton => _maximum;

    /// <inheritdoc cref="NumberEntry.Value" />
    public double? Number => _entry.Value;

    /// <summary>The reading of what the cell holds, as shown beside it.</summary>
    public string Understood => _understood.Text;

    /// <summary>The control that takes the focus.</summary>
    public Control FocusTarget => _field;

    /// <summary>The text the cell holds right now.</summary>
    public string Value => _field.Text;

    /// <summary>
    ///     Whether the control accepts nothing: the cell and the maximum button wear the state
    ///     alike.
    /// </summary>
    public bool Off
    {
        // Reads the cell alone; the setter keeps the Max button in step with it.
        get => _field.Off;
        set
        {
            _field.Off = value;

            if( _maximum is not null )
            {
                _maximum.Off = value;
            }
        }
    }

    /// <summary>
    ///     The reason shown while the input is Off, passed on to the cell and the maximum button.
    /// </summary>
    public Func<UiText>? DisabledReason
    {
        get => _field.DisabledReason;
        set
        {
            _field.DisabledReason = value;

            if( _maximum is not null )
            {
                _maximum.DisabledReason = value;
            }
        }
    }

    /// <inheritdoc cref="IKitField.OwnHint" />
    public Func<UiText> OwnHint =>
        () => _localizer is null || _entry.Limits( _localizer ) is not { } limits
            ? default
            : UiText.Verbatim( limits );

    /// <inheritdoc cref="IKitField.OwnError" />
    public Msg? OwnError() => _localizer is null ? null : _entry.ErrorMessage( _localizer );

    /// <summary>Shows or clears the field's invalid state.</summary>
    public void ShowInvalid( bool invalid )
    {
        _field.Invalid = invalid;
    }

    /// <inheritdoc cref="IKitField.Describe" />
    void IKitField.Describe( string label, string description )
    {
        ( (IKitField)_field ).Describe( label, description );
    }

    /// <summary>
    ///     Shows a value given from outside, or an empty cell for none, written with the
    ///     language's decimals and the rules' fraction digits.
    /// </summary>
    public void SetNumber( double? value )
    {
        if( _localizer is null )
        {
            return;
        }

        // A null value writes an empty cell. Calls made before a language is bound are dropped.
        _entry.Edit( value is { } held ? _localizer.Language.Numbers.Decimal( held, _entry.Rules.MaxFractionDigits ) : "", _localizer );
        Write();
    }

    /// <summary>Reads a change of the cell.</summary>
    private void Edited( string text )
    {
        if( _localizer is null )
        {
            return;
        }

        // The value before the edit, so only a real change is reported.
        var prior = _entry.Value;

        _entry.Edit( text, _localizer );
        ShowUnderstood();

        // Changed fires on every edit, because validation may change even when the value does not.
        Changed?.Invoke();

        // Null and a number count as different, so clearing the cell or filling an empty one
        // reports ValueChanged.
        if( _entry.Value != prior )
        {
            ValueChanged?.Invoke( _entry.Value );
        }
    }

    /// <summary>The up and down keys and the wheel, which step the value.</summary>
    private void Stepped( InputEvent input )
    {
        if( _localizer is null )
        {
            return;
        }

        // The first item is the direction (1 up, -1 down, 0 not a step); the second is whether
        // Shift was held.
        var step = input switch
        {
            // Up steps up and down steps down; Shift is passed on with the step.
            InputEventKey key when key.Pressed && ( key.IsAction( UiActions.Up ) || key.IsAction( UiActions.Down ) ) =>
                ( key.IsAction( UiActions.Up ) ? 1 : -1, key.ShiftPressed ),

            InputEventMouseButton wheel when wheel.Pressed
                && ( wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown )
                // Only while the cell has the focus; otherwise the wheel belongs to whichever
                // scroller the cursor is over.
                && _field.HasFocus() => ( wheel.ButtonIndex == MouseButton.WheelUp ? 1 : -1, wheel.ShiftPressed ),

            _ => ( 0, false ),
        };

        if( step.Item1 == 0 )
        {
            return;
        }

        // The event is taken even when StepBy changes nothing, so the arrows do not also move the
        // focus. It also keeps the wheel from scrolling the list while the focused cell steps.
        _field.AcceptEvent();

        if( _entry.StepBy( step.Item1, step.Item2, _localizer ) )
        {
            Write();
        }
    }

    /// <summary>Writes the entry's text back into the cell, keeping the caret at the end.</summary>
    private void Write( bool notify = true )
    {
        // The cell is written only when its text differs, so the caret is not moved for nothing.
        if( _field.Text != _entry.Text )
        {
            _field.Text = _entry.Text;
            _field.CaretColumn = _field.Text.Length;
        }

        ShowUnderstood();

        if( notify )
        {
            Changed?.Invoke();
            // Unlike Edited, this reports ValueChanged whenever notify is set, changed value or
            // not.
            ValueChanged?.Invoke( _entry.Value );
        }
    }

    /// <summary>Shows the reading of the cell, or nothing while the cell is empty.</summary>
    private void ShowUnderstood()
    {
        // A cell holding only spaces counts as empty and shows no reading.
        _understood.Text = _localizer is not null && _field.Text.Trim().Length > 0
            ? _entry.Understood( _localizer ) ?? ""
            : "";
    }
}
