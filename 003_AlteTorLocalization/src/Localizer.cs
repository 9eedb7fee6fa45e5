namespace AlteTor.Localization;

/// <summary>The translator's state: which language texts display in, and the language new texts fall
/// back to.</summary>
/// <remarks>
/// Texts come from the chosen language's catalog, and English is the fallback for every text the
/// chosen language has not translated.
/// <para>
/// A text in neither is an authoring mistake, and reading it reports that instead of failing.
/// </para>
/// </remarks>
public sealed class Localizer
{
    private readonly Dictionary<string, Language> _languages;
    private readonly Action<string> _onMissing;
    private readonly Language _english;
    /// <summary>
    /// Fallback texts are cached under the requested language's tag, so each key is parsed once per
    /// language. Missing keys are never cached, so onMissing fires on every read of one.
    /// </summary>
    private readonly Dictionary<(string Language, string Key), MessagePattern> _patterns = new();

    /// <param name="onMissing">Reports a key with no text in the chosen language or in English.</param>
    public Localizer(IReadOnlyList<Language> languages, string locale, Action<string> onMissing, DateDisplay? dates = null)
    {
        ArgumentNullException.ThrowIfNull(languages);
        ArgumentNullException.ThrowIfNull(onMissing);
        // Two languages with the same tag make ToDictionary throw.
        _languages = languages.ToDictionary(language => language.Tag, StringComparer.Ordinal);
        // English is required because every missing text falls back to it.
        _ = _languages.TryGetValue("en", out var english)
            ? english : throw new ArgumentException("The en language is required.", nameof(languages));
        _english = english;
        Languages = languages;
        _onMissing = onMissing;
        // An unknown locale throws here, so a Localizer never starts without a language.
        Language = Find(locale);
        Dates = dates ?? DateDisplay.Utc;
    }

    /// <summary>Every language, authored and pseudo.</summary>
    public IReadOnlyList<Language> Languages { get; }

    /// <summary>The languages a player can pick — not the pseudo-locales.</summary>
    public IEnumerable<Language> Shipped => Languages.Where(language => !language.Pseudo);

    /// <summary>The language texts display in now.</summary>
    public Language Language { get; private set; }

    /// <summary>The tag of the language texts display in now.</summary>
    public string Locale => Language.Tag;

    /// <summary>How dates and times display — their zone and hour cycle.</summary>
    public DateDisplay Dates { get; private set; }

    /// <summary>Raised after <see cref="SetLocale"/> or <see cref="SetDates"/> changes how texts
    /// display.</summary>
    public event Action? LocaleChanged;

    /// <summary>Displays texts in <paramref name="locale"/> from now on; every catalog entry is kept.</summary>
    public void SetLocale(string locale)
    {
        var language = Find(locale);
        // Find returns the loaded instance, so picking the current language again raises no event.
        if (ReferenceEquals(language, Language)) return;
        Language = language;
        LocaleChanged?.Invoke();
    }

    /// <summary>Displays times in <paramref name="dates"/>'s zone and hour cycle from now on.</summary>
    public void SetDates(DateDisplay dates)
    {
        ArgumentNullException.ThrowIfNull(dates);
        // Passing an equal display changes nothing and raises no event.
        if (dates == Dates) return;
        Dates = dates;
        LocaleChanged?.Invoke();
    }

    /// <summary>Texts with no language of their own get the English text instead; a text in neither
    /// is reported, and reads as its key.</summary>
    public string Text(Msg message) => Text(message, Language);

    /// <summary>The text with its times shown in UTC — for a displayed timestamp the player doesn't control — or
    /// its key when the language doesn't provide the text, and English doesn't, either.</summary>
    public string TextInUtc(Msg message)
    {
        // Only the zone changes to UTC; the player's hour cycle and the current language still
        // apply.
        var pattern = Pattern(Language, message.Key);
        return pattern is null ? message.Key
            : pattern.Format(Language, message.Args, new DateDisplay(TimeZoneInfo.Utc, Dates.HourCycle));
    }

    /// <summary>The native name of the language spoken in <paramref name="locale"/>.</summary>
    public string NameOf(string locale) => Find(locale).Name;

    /// <summary>The text parsed from the language in <paramref name="locale"/>'s catalog, or from
    /// English's, or <paramref name="message"/>'s key when neither provides it.</summary>
    public string Text(Msg message, string locale) => Text(message, Find(locale));

    private string Text(Msg message, Language language)
    {
        var pattern = Pattern(language, message.Key);
        // Even an English fallback text formats with the requested language's locale data.
        return pattern is null ? message.Key : pattern.Format(language, message.Args, Dates);
    }

    private MessagePattern? Pattern(Language language, string key)
    {
        if (_patterns.TryGetValue((language.Tag, key), out var pattern)) return pattern;
        // The chosen catalog wins, and English is used only when it lacks the key.
        if (!language.Catalog.TryGet(key, out var text) && !_english.Catalog.TryGet(key, out text))
        {
            _onMissing(key);
            return null;
        }
        pattern = MessagePattern.Parse(text);
        _patterns[(language.Tag, key)] = pattern;
        return pattern;
    }

    /// <summary>
    /// The lookup is ordinal, so the tag's case must match exactly.
    /// </summary>
    private Language Find(string locale) => _languages.TryGetValue(locale, out var language)
        ? language : throw new ArgumentException($"No language is loaded for '{locale}'.", nameof(locale));
}
