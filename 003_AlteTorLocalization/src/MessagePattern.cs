using System.Text;

namespace AlteTor.Localization;

/// <summary>
/// A message pattern: text with named placeholders and plural branches.
/// </summary>
/// <remarks>
/// <para>
/// A plain text is a pattern without placeholders, a pattern with placeholders is a
/// <em>template</em>:
/// </para>
/// <code>
/// var pattern = MessagePattern.Parse("{count, plural, one {# grey} other {# greys}}");
/// pattern.Format(language, new[] { new MsgArg("count", 812) }); // "812 greys"
/// pattern.Format(language, new[] { new MsgArg("count", 1) });   // "1 grey"
///
/// MessagePattern.Parse("{record}").Format(language, new[] { new MsgArg("record", "1.13 s") });
/// </code>
/// <para>
/// A pattern is immutable: it is parsed once and can then format with any number of
/// languages. Its placeholders, plural branches included, are listed in <see cref="Arguments"/>.
/// </para>
/// </remarks>
public sealed class MessagePattern
{
    /// <summary>
    /// The parsed tree is never changed after construction, so one pattern can format with any
    /// number of languages.
    /// </summary>
    private readonly IReadOnlyList<Part> _parts;

    private MessagePattern(string source, IReadOnlyList<Part> parts)
    {
        Source = source;
        _parts = parts;
        // Computed once here, since the parts can no longer change.
        Arguments = CollectArguments(parts);
    }

    /// <summary>Gets the pattern text the pattern was parsed from.</summary>
    public string Source { get; }

    /// <summary>Gets the placeholders, in first-use order.</summary>
    public IReadOnlyList<(string Name, ArgumentKind Kind)> Arguments { get; }

    /// <summary>
    /// Parses a pattern.
    /// </summary>
    /// <param name="message">The pattern text.</param>
    /// <returns>The pattern.</returns>
    /// <exception cref="FormatException">The text is not a valid message.</exception>
    public static MessagePattern Parse(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Top-level text is parsed with insidePlural false, so a '#' outside any plural stays
        // literal text.
        var parts = new Parser(message).ParseMessage(insidePlural: false);
        return new MessagePattern(message, parts);
    }

    /// <summary>
    /// Formats the message.
    /// </summary>
    /// <param name="language">The language.</param>
    /// <param name="args">The arguments of the message's placeholders.</param>
    /// <param name="dates">How zoned dates read to people watching. <see langword="null"/> is <see cref="DateDisplay.Utc"/>.</param>
    /// <returns>The formatted text.</returns>
    /// <exception cref="ArgumentException">An argument is missing or has the wrong type.</exception>
    public string Format(Language language, IReadOnlyList<MsgArg>? args, DateDisplay? dates = null)
    {
        ArgumentNullException.ThrowIfNull(language);
        var text = new StringBuilder();
        // pluralValue starts empty; only a plural's branch gets a number for its '#' parts.
        Append(text, _parts, new Context(language, args, dates ?? DateDisplay.Utc), pluralValue: null);
        return text.ToString();
    }

    /// <summary>
    /// Writes the text of a pattern with the same structure whose text is replaced: <paramref name="map"/> is applied to every literal text part, placeholders and plurals are kept.
    /// </summary>
    /// <param name="map">The replacement for one literal text part.</param>
    /// <returns>The new pattern text.</returns>
    /// <remarks>
    /// This is how a fake language derives a foreign-looking translation of an English pattern
    /// without ever writing it as raw text. Text is emitted quoted, so parsing the result back
    /// yields the same parts.
    /// </remarks>
    internal string MapText(Func<string, string> map)
    {
        var text = new StringBuilder();
        Write(text, _parts, map, insidePlural: false);
        return text.ToString();
    }

    /// <summary>
    /// Gets the longest the pattern's own text can read as, in characters, leaving out the arguments' values: the most text of any one selection of the plural branches.
    /// </summary>
    /// <returns>The longest text length.</returns>
    internal int LongestTextLength() => LongestText(_parts);

    /// <summary>
    /// Each literal counts its length, a plural counts only its longest branch, and placeholders
    /// and '#' count zero. For example, "{count, plural, one {# grey} other {# greys}}" gives
    /// max(5, 6) = 6.
    /// </summary>
    private static int LongestText(IReadOnlyList<Part> parts) =>
        parts.Sum(part => part switch
        {
            TextPart text => text.Text.Length,
            ArgumentPart { Options: { } options } => options.Values.Max(LongestText),
            _ => 0
        });

    private static void Append(StringBuilder text, IReadOnlyList<Part> parts, Context context, double? pluralValue)
    {
        foreach (var part in parts)
            switch (part)
            {
                case TextPart literal:
                    text.Append(literal.Text);
                    break;
                // The parser makes '#' parts only inside plural branches, and every branch is
                // appended with its plural's number. So pluralValue is set here, and a '#' in a
                // nested plural reads the innermost number.
                case PoundPart:
                    text.Append(context.Language.Numbers.Decimal(pluralValue.GetValueOrDefault(), 3));
                    break;
                case ArgumentPart argument:
                    AppendArgument(text, argument, context);
                    break;
                default:
                    throw new InvalidOperationException($"Unknown message part {part.GetType().Name}.");
            }
    }

    private static void AppendArgument(StringBuilder text, ArgumentPart argument, Context context)
    {
        // Throws ArgumentException when the argument is absent, before any kind-specific
        // conversion.
        var value = Find(context.Args, argument.Name);
        var language = context.Language;
        switch (argument.Kind)
        {
            case ArgumentKind.Text:
                // Non-string values are written with the invariant culture, so a text placeholder
                // never picks up the language's number format.
                text.Append(value is string characters ? characters : (value as IFormattable)?.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? value.ToString());
                break;

            case ArgumentKind.Number:
                text.Append(language.Numbers.Decimal(ToNumber(argument.Name, value), 3));
                break;

            case ArgumentKind.Plural:
                var number = ToNumber(argument.Name, value);
                // The branch is appended with the same context, so placeholders inside it read the
                // same arguments.
                Append(text, SelectBranch(argument, language, number), context, number);
                break;

            case ArgumentKind.Date:
                // Without a style written in the pattern, a date uses the medium style.
                text.Append(language.Dates.Format(ToInstant(argument.Name, value), context.Dates, argument.DateStyle ?? DateStyle.Medium, null));
                break;

            case ArgumentKind.Time:
                text.Append(language.Dates.Format(ToInstant(argument.Name, value), context.Dates, null, argument.TimeStyle ?? TimeStyle.Medium));
                break;

            default:
                throw new InvalidOperationException($"Unknown argument kind {argument.Kind}.");
        }
    }

    // A plural chooses by the number, with `#` standing for it inside the branch.
    private static IReadOnlyList<Part> SelectBranch(ArgumentPart plural, Language language, double n)
    {
        var options = plural.Options!;

        // A branch for this exact number ("=0", "=1") always wins over the language's classes.
        var exact = "=" + n.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        if (options.TryGetValue(exact, out var match))
            return match;

        // A language class without its own branch, such as "few" when only "one" and "other" are
        // written, falls back to "other". The parser guarantees "other" exists.
        return options.TryGetValue(language.Plurals.Select(n), out var restricted)
            ? restricted
            : options["other"];
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the first argument with the name wins if the
    /// name is repeated. A null list is treated like a list without the name.
    /// </summary>
    private static object Find(IReadOnlyList<MsgArg>? args, string name)
    {
        if (args is not null)
            foreach (var arg in args)
                if (string.Equals(arg.Name, name, StringComparison.Ordinal))
                    return arg.Value;

        throw new ArgumentException($"The message needs the argument '{name}'.", nameof(args));
    }

    private static DateTimeOffset ToInstant(string name, object? value) => value is DateTimeOffset instant
        ? instant
        : throw new ArgumentException($"The argument '{name}' must be a DateTimeOffset, not {value!.GetType().Name}.");

    /// <summary>
    /// Every numeric type is widened to double, which is also the value '#' shows and exact
    /// selectors compare against.
    /// </summary>
    private static double ToNumber(string name, object? value) => value switch
    {
        int number => number,
        long number => number,
        double number => number,
        float number => number,
        decimal number => (double)number,
        short number => number,
        byte number => number,
        uint number => number,
        ulong number => number,
        _ => throw new ArgumentException($"The argument '{name}' must be a number, not {value!.GetType().Name}.")
    };

    // The arguments a translation must reach: every placeholder, and every placeholder of a plural branch because the translation's branches
    // need the same set the base has.
    //
    // Several branches can name the same argument — in
    // {count, plural, one {# note "{name}"} other {# notes "{name}"}} the name is one argument, not two —
    // so an argument is reported once, at its first use.
    private static IReadOnlyList<(string Name, ArgumentKind Kind)> CollectArguments(IReadOnlyList<Part> parts)
    {
        // Each argument keeps the kind of its first use. A later use of the same name with another
        // kind is not listed.
        var found = new List<(string Name, ArgumentKind Kind)>();
        Collect(parts);
        return found;

        void Collect(IReadOnlyList<Part> list)
        {
            foreach (var part in list.OfType<ArgumentPart>())
            {
                if (!found.Exists(entry => string.Equals(entry.Name, part.Name, StringComparison.Ordinal)))
                    found.Add((part.Name, part.Kind));

                // A plural's branches are where its arguments hide.
                if (part.Options is not null)
                    foreach (var branch in part.Options.Values)
                        Collect(branch);
            }
        }
    }

    // The pattern as it is written — named styles, explicit plural categories — so a reformatted
    // pattern parses to the same parts.
    private static void Write(StringBuilder source, IReadOnlyList<Part> parts, Func<string, string> map, bool insidePlural)
    {
        // Every case here must write what the parser reads back into the same part, or parsing the
        // result would give a different tree.
        foreach (var part in parts)
            switch (part)
            {
                case TextPart text:
                    // map runs on the whole literal first, and its output is escaped character by
                    // character, so a mapped text can contain any character.
                    foreach (var character in map(text.Text))
                        source.Append(character switch
                        {
                            '\'' => "''",
                            '{' => "'{'",
                            '}' => "'}'",
                            '#' when insidePlural => "'#'",
                            _ => character.ToString()
                        });
                    break;

                case PoundPart:
                    source.Append('#');
                    break;

                case ArgumentPart argument:
                    // A text placeholder is written as just "{name}", the form ParseArgument reads
                    // as ArgumentKind.Text.
                    source.Append('{').Append(argument.Name);
                    switch (argument.Kind)
                    {
                        case ArgumentKind.Number:
                            source.Append(", number");
                            break;
                        case ArgumentKind.Date:
                            source.Append(", date");
                            // A style is written only when the pattern had one, so an unstyled
                            // date keeps using the default style when formatted.
                            if (argument.DateStyle is DateStyle date)
                                source.Append(", ").Append(StyleNames.Of(date));
                            break;
                        case ArgumentKind.Time:
                            source.Append(", time");
                            if (argument.TimeStyle is TimeStyle time)
                                source.Append(", ").Append(StyleNames.Of(time));
                            break;
                        case ArgumentKind.Plural:
                            source.Append(", plural,");
                            foreach (var (categories, branch) in argument.Options!)
                            {
                                // Selectors are written in their stored form, so an exact one
                                // appears as "=1" even if the source had "=1.0".
                                source.Append(' ').Append(categories).Append(" {");
                                Write(source, branch, map, insidePlural: true);
                                source.Append('}');
                            }
                            break;
                    }
                    source.Append('}');
                    break;
            }
    }

    private sealed record Context(Language Language, IReadOnlyList<MsgArg>? Args, DateDisplay Dates);

    // The parsed pattern is a tree: text, and placeholders that may branch on a plural.

    private abstract record Part;

    private sealed record TextPart(string Text) : Part;

    private sealed record PoundPart : Part;

    private sealed record ArgumentPart(string Name, ArgumentKind Kind, IReadOnlyDictionary<string, IReadOnlyList<Part>>? Options, DateStyle? DateStyle = null, TimeStyle? TimeStyle = null) : Part;

    private sealed class Parser(string source)
    {
        private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "zero", "one", "two", "few", "many", "other" };

        private readonly string _source = source;
        private int _position;

        public List<Part> ParseMessage(bool insidePlural, char? terminator = null)
        {
            var parts = new List<Part>();
            var text = new StringBuilder();

            void FlushText()
            {
                if (text.Length > 0)
                {
                    parts.Add(new TextPart(text.ToString()));
                    text.Clear();
                }
            }

            while (_position < _source.Length)
            {
                var character = _source[_position];
                // The terminator is checked before the switch, so inside a branch its '}' ends the
                // text. It is left unconsumed for ParsePluralOptions to step over.
                if (terminator is { } wanted && character == wanted)
                {
                    FlushText();
                    return parts;
                }

                switch (character)
                {
                    case '\'':
                        ReadApostrophe(text, insidePlural);
                        break;

                    case '{':
                        FlushText();
                        parts.Add(ParseArgument());
                        break;

                    case '}':
                        // This is reached only where no terminator is wanted, that is a '}' at the
                        // top level.
                        throw Error("an unmatched '}'");

                    case '#' when insidePlural:
                        FlushText();
                        parts.Add(new PoundPart());
                        _position++;
                        break;

                    default:
                        text.Append(character);
                        _position++;
                        break;
                }
            }

            if (terminator is not null)
                throw Error($"a missing '{terminator}'");

            FlushText();
            return parts;
        }

        // A doubled apostrophe is an apostrophe; `'{'`, `'}'` and, inside a plural, `'#'` quote a
        // bracket; a lone apostrophe stays as it is.
        private void ReadApostrophe(StringBuilder text, bool insidePlural)
        {
            // '\0' stands for the end of the text, so a trailing apostrophe falls through to the
            // lone-apostrophe case.
            var next = _position + 1 < _source.Length ? _source[_position + 1] : '\0';
            if (next == '\'')
            {
                text.Append('\'');
                _position += 2;
            }
            else if (next is '{' or '}' || (insidePlural && next == '#'))
            {
                // A quoted run extends to the next apostrophe, so "'{x}'" yields the literal "{x}"
                // and a doubled apostrophe is not recognized inside it.
                var close = _source.IndexOf('\'', _position + 1);
                if (close < 0)
                    throw Error("an unclosed quote");

                text.Append(_source, _position + 1, close - _position - 1);
                _position = close + 1;
            }
            else
            {
                text.Append('\'');
                _position++;
            }
        }

        private ArgumentPart ParseArgument()
        {
            _position++; // '{'
            // ReadIdentifier skips leading spaces, so "{ count }" is accepted.
            var name = ReadIdentifier("an argument name");
            SkipSpaces();

            // Without a comma the placeholder is plain text.
            if (Peek() == '}')
            {
                _position++;
                return new ArgumentPart(name, ArgumentKind.Text, null);
            }

            Expect(',');
            var type = ReadIdentifier("an argument type");
            SkipSpaces();

            switch (type)
            {
                case "number":
                    Expect('}');
                    return new ArgumentPart(name, ArgumentKind.Number, null);

                case "date":
                    return new ArgumentPart(name, ArgumentKind.Date, null, DateStyle: ReadStyle<DateStyle>(type));

                case "time":
                    return new ArgumentPart(name, ArgumentKind.Time, null, TimeStyle: ReadStyle<TimeStyle>(type));

                case "plural":
                    Expect(',');
                    return new ArgumentPart(name, ArgumentKind.Plural, ParsePluralOptions());

                default:
                    throw Error($"the unsupported argument type '{type}'");
            }
        }

        // `{x, date}`, `{x, date, short}`: an unstyled argument uses the default style,
        // a styled one overrides it.
        private T? ReadStyle<T>(string type) where T : struct, Enum
        {
            T? style = null;
            if (Peek() == ',')
            {
                _position++;
                var written = ReadIdentifier($"a {type} style");
                if (StyleNames.Parse<T>(written) is not T chosen)
                    throw Error($"the unknown {type} style '{written}'");

                style = chosen;
                SkipSpaces();
            }

            Expect('}');
            return style;
        }

        private Dictionary<string, IReadOnlyList<Part>> ParsePluralOptions()
        {
            var options = new Dictionary<string, IReadOnlyList<Part>>(StringComparer.Ordinal);
            while (true)
            {
                SkipSpaces();
                if (Peek() == '}')
                {
                    _position++;
                    break;
                }

                var selector = ReadSelector();
                if (options.ContainsKey(selector))
                    throw Error($"the repeated plural selector '{selector}'");

                SkipSpaces();
                Expect('{');
                // The branch stops at its matching '}', because nested arguments consume their own
                // brackets.
                options[selector] = ParseMessage(insidePlural: true, terminator: '}');
                // The branch's closing '}' is skipped here.
                _position++; // '}'
            }

            // SelectBranch relies on this branch as its fallback.
            if (!options.ContainsKey("other"))
                throw Error("a plural without an 'other' branch");

            return options;
        }

        private string ReadSelector()
        {
            if (Peek() == '=')
            {
                _position++;
                var start = _position;
                // Only digits, '-' and '.' are collected; the text is then validated by
                // double.TryParse.
                while (_position < _source.Length && (char.IsAsciiDigit(_source[_position]) || _source[_position] is '-' or '.'))
                    _position++;

                var number = _source[start.._position];
                if (!double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var exact))
                    throw Error("an exact plural selector without a number");

                // The selector is canonicalized through double, so "=01" and "=1.0" both become
                // "=1". Two spellings of one number therefore count as a repeated selector.
                return "=" + exact.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }

            var category = ReadIdentifier("a plural selector");
            if (!Categories.Contains(category))
                throw Error($"the unknown plural category '{category}'");

            return category;
        }

        private string ReadIdentifier(string what)
        {
            SkipSpaces();
            var start = _position;
            // Names are ASCII letters, digits and '_'. Any other character ends the identifier and
            // is checked by the caller.
            while (_position < _source.Length && (char.IsAsciiLetterOrDigit(_source[_position]) || _source[_position] == '_'))
                _position++;

            return _position == start ? throw Error($"{what} where it expected one") : _source[start.._position];
        }

        private void SkipSpaces()
        {
            while (_position < _source.Length && char.IsWhiteSpace(_source[_position]))
                _position++;
        }

        private char Peek() => _position < _source.Length ? _source[_position] : '\0';

        private void Expect(char expected)
        {
            // Spaces are skipped before the expected character, so "{ x , number }" parses.
            SkipSpaces();
            if (Peek() != expected)
                throw Error($"'{Peek()}' where it expected '{expected}'");

            _position++;
        }

        /// <summary>
        /// The position is where parsing stopped, usually at the unexpected character.
        /// </summary>
        private FormatException Error(string what) =>
            new($"Message syntax error at {_position}: {what} in \"{_source}\".");
    }
}
