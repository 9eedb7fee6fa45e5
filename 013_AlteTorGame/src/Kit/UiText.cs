using AlteTor.Localization;

namespace AlteTor.Game.Kit;

/// <summary>
/// A piece of screen text a control displays: a catalogue message, or a string that is shown exactly as
/// given (a product or project brand) and so belongs to no catalogue.
///
/// <para>
/// <b>Why this exists rather than controls taking <see cref="string"/> resolved ahead of time:</b> the
/// localizer can be switched beneath a surface that stays put, so resolving a message when the control is
/// built freezes it in the language that was current then. Holding the message instead re-resolves it on
/// every <see cref="Resolve"/>, and one implicit conversion keeps every existing call site compiling.
/// </para>
/// </summary>
public readonly record struct UiText : IEquatable<UiText>
{
    /// <summary>
    /// The factories set exactly one of these. A default UiText has neither, so IsEmpty is true and
    /// Resolve returns "".
    /// </summary>
    readonly Msg? _message;
    readonly string? _verbatim;

    UiText(Msg? message, string? verbatim)
    {
        _message = message;
        _verbatim = verbatim;
    }

    /// <summary>True when there is nothing to show — no catalogue message and no verbatim string.</summary>
    public bool IsEmpty => _message is null && string.IsNullOrEmpty(_verbatim);

    /// <summary>A catalogue message, resolved in the locale current at every <see cref="Resolve"/>.</summary>
    public static implicit operator UiText(Msg message) => new(message, null);

    /// <summary>A catalogue message — the same as the implicit conversion, for call sites that want it named.</summary>
    public static UiText From(Msg message) => new(message, null);

    /// <summary>
    /// A string shown exactly as given and belonging to no catalogue — a product or project brand, a path,
    /// a value the user typed.
    /// </summary>
    public static UiText Verbatim(string text) => new(null, text ?? "");

    /// <summary>The text in the locale <paramref name="localizer"/> is currently in.</summary>
    public string Resolve(Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        // A message takes precedence over the verbatim string and is looked up on every call, so a
        // localizer switch shows on the next Resolve.
        return _message is Msg message ? localizer.Text(message) : _verbatim ?? "";
    }
}
