using System.IO;
using System.Reflection;

namespace AlteTor.Localization;

/// <summary>The languages the program ships.</summary>
/// <remarks>
/// <para>
/// A language is a catalog of messages — arbitrary keys mapping to ICU MessageFormat patterns — plus
/// the locale data those patterns need. Run
/// <c>bun scripts/client/gen.ts</c> to refresh it.
/// </para>
/// </remarks>
public static class Languages
{
    /// <summary>The tag of the pseudo-localized language.</summary>
    public const string PseudoTag = "en-XA";

    /// <summary>The locale data folder.</summary>
    public const string LocaleFileFolder = "cldr";

    private const string ResourcePrefix = "locales/";

    /// <summary>
    /// Catalogs are read only once, on the first Embedded call, and every later call returns that
    /// same list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Language>> EmbeddedLanguages = new(LoadEmbedded);

    /// <summary>The languages embedded in this assembly — the shipped languages and their locale
    /// data.</summary>
    public static IReadOnlyList<Language> Embedded() => EmbeddedLanguages.Value;

    /// <summary>The languages in a directory of <c>&lt;tag&gt;.json</c> language files — the shipped
    /// languages from source — with each shipped language's locale data in a <c>cldr</c> folder of
    /// that directory.</summary>
    public static IReadOnlyList<Language> FromDirectory(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        return Read(
            Directory.GetFiles(directory, "*.json").Select(Path.GetFileNameWithoutExtension)!,
            tag => File.OpenRead(Path.Combine(directory, tag + ".json")),
            tag =>
            {
                // A missing locale file yields null, so Read reports it with the gen.ts hint
                // instead of failing on open.
                var file = Path.Combine(directory, LocaleFileFolder, tag + ".json");
                return File.Exists(file) ? File.OpenRead(file) : null;
            });
    }

    /// <summary>The pseudo-localized version of <paramref name="source"/> — the same cldr data, with
    /// every text wrapped to reveal what is hardcoded and how patterns hold up under expansion.</summary>
    public static Language Pseudo(Language source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only the values change; every key and the ordinal key comparison are kept.
        var messages = source.Catalog.Messages
            .ToDictionary(entry => entry.Key, entry => PseudoText.Message(entry.Value),
                StringComparer.Ordinal);
        // The pseudo-language reuses the source's locale data under PseudoTag, so numbers and
        // plurals still format as in the source.
        return source.WithCatalog(PseudoTag, Catalog.FromMessages(PseudoTag, messages), pseudo: true);
    }
    private static IReadOnlyList<Language> LoadEmbedded()
    {
        var assembly = typeof(Languages).Assembly;
        return Read(
            assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                .Select(name => name[ResourcePrefix.Length..])
                .Where(file => !file.Contains('/', StringComparison.Ordinal))
                .Select(Path.GetFileNameWithoutExtension)!,
            tag => assembly.GetManifestResourceStream(ResourcePrefix + tag + ".json"),
            tag => assembly.GetManifestResourceStream($"{ResourcePrefix}{LocaleFileFolder}/{tag}.json"));
    }

    private static IReadOnlyList<Language> Read(
        IEnumerable<string> tags, Func<string, Stream?> openCatalog, Func<string, Stream?> openLocaleFile)
    {
        var languages = new List<Language>();
        foreach (var tag in tags)
        {
            using var catalog = openCatalog(tag);
            // Every catalog needs its locale file; one without it fails the whole load rather than
            // being skipped.
            using var localeFile = openLocaleFile(tag)
                ?? throw new FileNotFoundException(
                    $"The {tag} catalog has no locale file; run `bun scripts/client/gen.ts`.", $"cldr/{tag}.json");
            // The tag comes from the file name and is checked against the tag the loaded language
            // reports.
            languages.Add(Checked(tag, Language.Load(catalog!, localeFile)));
        }
        return Ordered(languages);
    }

    private static Language Checked(string fileTag, Language language)
    {
        // The comparison is ordinal, so "en-us" against "en-US" fails too.
        if (!string.Equals(fileTag, language.Tag, StringComparison.Ordinal))
        {
            throw new FormatException(
                $"The locale file of {fileTag} describes {language.Tag}; run `bun scripts/client/gen.ts`.");
        }
        return language;
    }

    private static IReadOnlyList<Language> Ordered(List<Language> languages)
    {
        var ordered = new List<Language>();
        // English comes first and the rest follow by ordinal tag: "fr", "en", "de" become "en",
        // "de", "fr".
        ordered.AddRange(languages
            .OrderBy(language => language.Tag == "en" ? 0 : 1)
            .ThenBy(language => language.Tag, StringComparer.Ordinal));
        return ordered.AsReadOnly();
    }
}
