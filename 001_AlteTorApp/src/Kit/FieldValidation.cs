using AlteTor.Localization;
using System;

namespace AlteTor.App.Kit;

// One timing model for the inline validation message.
// Typing adds nothing and an untouched empty field is not an error; problems
// surface on blur or on submit. Once an error is up it follows the value as
// it changes.
//
// No row height changes are permitted: the message occupies its
// own fixed row whether or not there is one, so the dialog never resizes
// under the pointer when a message appears or clears.
public sealed class FieldValidation(Func<string, Msg?> validate)
{
    readonly Func<string, Msg?> _validate = validate ?? throw new ArgumentNullException(nameof(validate));
    bool _edited;
    bool _errored;

    // The message currently shown; null while the field is clean.
    public Msg? Shown { get; private set; }

    public event Action ShownChanged;

    // Typing shows nothing new, but an error already up follows the
    // value as it changes, so a corrected field stops being reported.
    public void Changed(string value)
    {
        _edited = true;
        // Until an error has been shown, changes only mark the field as edited.
        if (_errored)
        {
            Show(_validate(value ?? ""));
        }
    }

    // Evaluated only once the user has typed, so an untouched empty field never
    // starts out in error.
    public void Left(string value)
    {
        // Leaving an untouched field shows nothing, even when its empty value would fail.
        if (_edited)
        {
            Show(_validate(value ?? ""));
        }
    }

    // OK: every field is evaluated, so one submit reports all the problems, and
    // the caller moves focus to the first invalid one.
    public bool Submit(string value)
    {
        // Submit validates whether or not the field was edited. An error here makes later changes
        // revalidate.
        Show(_validate(value ?? ""));
        return Shown == null;
    }

    // An error the field cannot see — IC's Rename's taken-name row is server
    // policy — takes the same row the others do. The row
    // revalidates on the next change.
    public void Report(Msg error) => Show(error);

    public void Reset()
    {
        _edited = false;
        _errored = false;
        Show(null);
    }

    void Show(Msg? error)
    {
        // _errored latches. It stays true after the error clears, so typing keeps revalidating
        // until Reset.
        _errored |= error != null;
        // ShownChanged fires only when the message actually differs.
        if (Shown != error)
        {
            Shown = error;
            ShownChanged?.Invoke();
        }
    }
}
