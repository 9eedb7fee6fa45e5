using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlteTor.UpdateKit;

/// The updater refused a release.
public sealed class PackageRejectedException(PackageProblem problem, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// Which check failed.
    public PackageProblem Problem { get; } = problem;
}

/// One released version: the manifest the host program publishes beside the archive it matches.
public sealed record PackageManifest(
    int Format,
    string Channel,
    string Version,
    string Platform,
    string Entry,
    int MinBootstrap,
    BootstrapperFile? Bootstrap,
    IReadOnlyList<PackageFile> Files,
    long UnpackedSize,
    PackageArchive Archive)
{
    /// Manifests above this size are refused, so a hostile server cannot hand the updater one that
    /// takes memory or time to read.
    public const int MaxBytes = 1 << 20;

    /// Names the updater reserves for itself in an install: each version's completion marker
    /// (.complete) and the control files a payload may carry beside its binaries (.manifest.json,
    /// .manifest.json.minisig, .release.json). A manifest that lists one of these at its root is refused.
    public static readonly IReadOnlyList<string> ReservedNames =
        [".complete", ".manifest.json", ".manifest.json.minisig", ".release.json"];

    /// The manifest format; at least 1.
    public int Format { get; init; } = Format;
    /// The release channel this version was promoted to.
    public string Channel { get; init; } = Channel;
    /// The version in <see cref="PackageVersion"/> form; validated when the manifest is read.
    public string Version { get; init; } = Version;
    /// "os-arch", in the host's own vocabulary.
    public string Platform { get; init; } = Platform;
    /// Which file in the release the program starts from; it is one of the files.
    public string Entry { get; init; } = Entry;
    /// The oldest bootstrapper that may install this release; 1 when the manifest names none.
    public int MinBootstrap { get; init; } = MinBootstrap;
    /// The bootstrapper the release carries, when it declares one.
    public BootstrapperFile? Bootstrap { get; init; } = Bootstrap;
    /// Every file the archive puts in the staged version, paths relative to its root.
    public IReadOnlyList<PackageFile> Files { get; init; } = Files;
    /// Total bytes of the files above, for the disk-headroom check before staging; never below the
    /// sum of their sizes.
    public long UnpackedSize { get; init; } = UnpackedSize;
    /// Where the archive is, how large it is and the hash it must match.
    public PackageArchive Archive { get; init; } = Archive;

    /// Reads and checks one manifest; every limit exists so hostile input fails cleanly.
    public static PackageManifest Parse(ReadOnlySpan<byte> utf8)
    {
        // Checked before anything is copied or parsed, so an oversized body costs no more than its
        // length check.
        if (utf8.Length > MaxBytes)
        {
            throw Invalid($"is larger than {MaxBytes} bytes");
        }

        // Only JsonException is turned into a rejection here; the PackageRejectedException that
        // Invalid builds is not a JsonException, so it passes through with its own message.
        try
        {
            using JsonDocument document = JsonDocument.Parse(utf8.ToArray());
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("is not a JSON object");
            }

            // Version is read first, so a manifest with several faults reports a bad version
            // before any file problem.
            string version = Text(root, "version");
            if (!PackageVersion.IsValid(version))
            {
                throw Invalid($"names no version ('{version}')");
            }

            List<PackageFile> files = ReadFiles(root);
            // Paths are compared ignoring case, so "App.dll" and "app.dll" count as one file
            // listed twice. The entry lookup below uses the same rule, and Entry keeps the
            // manifest's own spelling.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            long declared = 0;
            foreach (PackageFile file in files)
            {
                if (!names.Add(file.Path))
                {
                    throw Invalid($"lists '{file.Path}' twice");
                }

                declared += file.Size;
            }

            string entry = SafePath(Text(root, "entry"), "entry");
            if (!names.Contains(entry))
            {
                throw Invalid($"names the entry '{entry}', which is not one of its files");
            }

            // Example: files of 100 and 250 bytes sum to 350, so unpackedSize 349 is refused and
            // 350 or more is accepted.
            long unpackedSize = Size(root, "unpackedSize");
            if (unpackedSize < declared)
            {
                throw Invalid($"says unpackedSize {unpackedSize}, below its files' {declared} bytes");
            }

            // Read after the file list because the bootstrapper is matched against it.
            BootstrapperFile? bootstrap = ReadBootstrapper(root, files);

            // Format, channel, platform and archive are only checked here, in argument order, so
            // their errors surface after the file, entry and size errors. A present minBootstrap
            // that is null or below 1 is refused; only an absent one defaults to 1.
            return new PackageManifest(
                Format: Integer(root, "format", minimum: 1),
                Channel: Text(root, "channel"),
                Version: version,
                Platform: Text(root, "platform"),
                Entry: entry,
                MinBootstrap: root.TryGetProperty("minBootstrap", out _) ? Integer(root, "minBootstrap", minimum: 1) : 1,
                Bootstrap: bootstrap,
                Files: files,
                UnpackedSize: unpackedSize,
                Archive: ReadArchive(root));
        }
        catch (JsonException exception)
        {
            throw new PackageRejectedException(PackageProblem.Manifest, $"The manifest is not UTF-8 JSON.", exception);
        }
    }

    /// The file list, checked name by name so an escaping or reserved path is rejected before
    /// anything else sees it.
    static List<PackageFile> ReadFiles(JsonElement root)
    {
        // A missing list, a non-array and an empty array are all refused, so the entry check
        // always has a file to find.
        if (!root.TryGetProperty("files", out JsonElement values) || values.ValueKind != JsonValueKind.Array ||
            values.GetArrayLength() == 0)
        {
            throw Invalid("lists no files");
        }

        List<PackageFile> files = new(values.GetArrayLength());
        foreach (JsonElement file in values.EnumerateArray())
        {
            if (file.ValueKind != JsonValueKind.Object)
            {
                throw Invalid("has a file that is not an object");
            }

            string path = SafePath(Text(file, "path"), "file");
            // Only root-level names are reserved, compared ignoring case: ".Complete" is refused,
            // "data/.complete" is allowed.
            if (!path.Contains('/', StringComparison.Ordinal) && IsReserved(path))
            {
                throw Invalid($"lists '{path}', a name the updater writes itself");
            }

            files.Add(new PackageFile(path, Size(file, "size"), Hash(file), Mode(file)));
        }

        return files;
    }

    /// What the bootstrapper is, when the release declares one, checked against the file list: it
    /// must be one of the files, with the same size and content.
    static BootstrapperFile? ReadBootstrapper(JsonElement root, List<PackageFile> files)
    {
        if (!root.TryGetProperty("bootstrap", out JsonElement bootstrap))
        {
            return null;
        }

        if (bootstrap.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("has a bootstrap that is not an object");
        }

        BootstrapperFile declared = new(
            Integer(bootstrap, "version", minimum: 1),
            SafePath(Text(bootstrap, "path"), "bootstrap"),
            Size(bootstrap, "size"),
            Hash(bootstrap));

        // Same case-insensitive match as the duplicate check. Both hashes are already lowercased
        // by Hash, so ordinal equality ignores how the manifest spelled them.
        PackageFile? file = files.Find(f =>
            string.Equals(f.Path, declared.Path, StringComparison.OrdinalIgnoreCase));
        if (file == null || file.Size != declared.Size || file.Sha256 != declared.Sha256)
        {
            throw Invalid("names a bootstrapper that is not one of its files");
        }

        return declared;
    }

    static PackageArchive ReadArchive(JsonElement root)
    {
        if (!root.TryGetProperty("archive", out JsonElement archive) || archive.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("has no archive");
        }

        return new PackageArchive(Text(archive, "url"), Size(archive, "size"), Hash(archive));
    }

    /// <summary>
    /// A missing member, a non-string value (null included) and an empty string all produce the
    /// same error.
    /// </summary>
    static string Text(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String &&
        value.GetString() is { Length: > 0 } text
            ? text
            : throw Invalid($"has no \"{name}\"");

    /// Integer in [minimum, int.MaxValue].
    static int Integer(JsonElement owner, string name, int minimum)
    {
        // TryGetInt32 fails on fractions and on values beyond int, so those are refused like a
        // missing member.
        if (!owner.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out int number) || number < minimum)
        {
            throw Invalid($"has no valid \"{name}\"");
        }

        return number;
    }

    /// A byte count: a whole number that fits a long and is not negative.
    static long Size(JsonElement owner, string name)
    {
        // Zero is accepted, so an empty file is a valid entry.
        if (!owner.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long number) || number < 0)
        {
            throw Invalid($"has no valid \"{name}\"");
        }

        return number;
    }

    const string HexDigits = "0123456789abcdefABCDEF";

    static string Hash(JsonElement owner)
    {
        string text = Text(owner, "sha256");
        // 64 hex digits are the 32 bytes of a SHA-256 digest; either letter case is accepted here.
        if (text.Length != 64 || text.AsSpan().IndexOfAnyExcept(HexDigits.AsSpan()) >= 0)
        {
            throw Invalid($"has a sha256 that is not 64 hex digits ('{text}')");
        }

        // Lowercased so every later comparison of hashes can be ordinal.
        return text.ToLowerInvariant();
    }

    /// The file's own permissions, where it has any, written as three or four octal digits.
    static UnixFileMode? Mode(JsonElement file)
    {
        // Absent means no mode. A present mode must be a string, so the JSON number 755 is refused
        // while "755" is read.
        if (!file.TryGetProperty("mode", out JsonElement value))
        {
            return null;
        }

        string octal = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // The optional fourth, leading digit carries the setuid, setgid and sticky bits. Example:
        // "755" and "0755" both give 493; "4755" gives 2541; the largest, "7777", is 4095.
        if (octal.Length is < 3 or > 4 || octal.AsSpan().IndexOfAnyExceptInRange('0', '7') >= 0)
        {
            throw Invalid($"has a mode that is not octal ('{octal}')");
        }

        int bits = 0;
        foreach (char digit in octal)
        {
            bits = bits * 8 + (digit - '0');
        }

        return (UnixFileMode)bits;
    }

    /// Checks a relative path without touching the filesystem: no root, no backslash or colon, no
    /// control characters, no empty, "." or ".." part, no part longer than 255 characters, and no part
    /// ending in a dot or space.
    static string SafePath(string path, string what)
    {
        // Backslashes and colons are refused so Windows separators, drive letters and alternate
        // data streams cannot appear; characters 0 to 31 are refused as control characters.
        bool safe = path.Length <= 1024 && !path.StartsWith('/') && !path.Contains('\\', StringComparison.Ordinal) &&
                    !path.Contains(':', StringComparison.Ordinal) && path.AsSpan().IndexOfAnyInRange('\0', '\x1F') < 0;
        if (safe)
        {
            // Split keeps empty parts, so "a//b", a trailing "/" and "" each yield an empty part
            // and fail.
            foreach (string part in path.Split('/'))
            {
                // Windows drops a trailing dot or space from a name, so "bin." would land on
                // "bin"; such parts are refused.
                safe &= part.Length is > 0 and <= 255 && part != "." && part != ".." &&
                        !part.EndsWith('.') && !part.EndsWith(' ');
            }
        }

        if (!safe)
        {
            throw Invalid($"has an unsafe {what} path ('{path}')");
        }

        return path;
    }

    static bool IsReserved(string name)
    {
        foreach (string reserved in ReservedNames)
        {
            if (string.Equals(name, reserved, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    static PackageRejectedException Invalid(string what) =>
        new(PackageProblem.Manifest, $"The manifest {what}.");
}

/// Precedence of the versions the updater ranks: major.minor.patch with an optional pre-release,
/// build metadata ignored, in SemVer's ordering. Parsing is bounded: at most 256 characters, and
/// numeric components no larger than a JSON double carries exactly.
public static partial class PackageVersion
{
    /// <summary>
    /// Checked before the regex runs, so matching time is bounded by this length.
    /// </summary>
    const int MaxLength = 256;

    /// A spelling a number can be carried in whole, so every value this gate admits survives the trip
    /// through a JSON document's double.
    const long MaxSafeInteger = (1L << 53) - 1;

    /// Orders two versions: &lt; 0 when a precedes b, 0 when they are the same, &gt; 0 when a is
    /// newer; throws on unparsable input, since ranking garbage would be meaningless.
    public static int Compare(string a, string b)
    {
        (long[] coreA, string[] preA) = Required(a);
        (long[] coreB, string[] preB) = Required(b);
        // Compared as numbers, so 1.10.0 ranks above 1.9.0.
        for (int i = 0; i < 3; i++)
        {
            int order = coreA[i].CompareTo(coreB[i]);
            if (order != 0)
            {
                return Math.Sign(order);
            }
        }

        return ComparePrerelease(preA, preB);
    }

    /// True when candidate is a parsable version newer than current.
    public static bool IsNewer(string candidate, string current) =>
        IsValid(candidate) && IsValid(current) && Compare(candidate, current) > 0;

    static int ComparePrerelease(string[] a, string[] b)
    {
        // A release ranks above any pre-release of the same core: 1.0.0-alpha precedes 1.0.0.
        if (a.Length == 0 || b.Length == 0)
        {
            return Math.Sign(b.Length.CompareTo(a.Length));
        }

        // When all shared identifiers are equal, the longer list is newer: alpha precedes alpha.1.
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            if (i == a.Length)
            {
                return -1;
            }

            if (i == b.Length)
            {
                return 1;
            }

            // Parse refuses numeric identifiers above the limit, so null here always means an
            // alphanumeric identifier. Numbers compare by value (2 before 11), precede
            // alphanumeric identifiers, and alphanumerics compare by ASCII, so "Beta" precedes
            // "alpha".
            long? ia = Numeric(a[i]), ib = Numeric(b[i]);
            int order = ia is { } na && ib is { } nb ? na.CompareTo(nb) :
                ia is not null ? -1 : ib is not null ? 1 :
                string.CompareOrdinal(a[i], b[i]);
            if (order != 0)
            {
                return Math.Sign(order);
            }
        }

        return 0;
    }

    static (long[] Core, string[] Prerelease) Required(string text) =>
        Parse(text) ?? throw new FormatException($"Invalid semantic version: \"{text}\"");

    static (long[] Core, string[] Prerelease)? Parse(string text)
    {
        if (text.Length > MaxLength)
        {
            return null;
        }

        // The pattern ends in \z rather than $, so a trailing newline fails; leading zeros and a
        // "v" prefix fail too.
        Match match = Pattern().Match(text);
        if (!match.Success)
        {
            return null;
        }

        long[] core = new long[3];
        for (int i = 0; i < 3; i++)
        {
            // Example: 9007199254740992 has 16 digits but exceeds the limit by one, so the whole
            // version is refused.
            if (SafeInteger(match.Groups[i + 1].Value) is not { } number)
            {
                return null;
            }

            core[i] = number;
        }

        // Build metadata in group 5 is never kept, so 1.0.0+a and 1.0.0+b compare as equal.
        string[] prerelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : [];
        foreach (string part in prerelease)
        {
            // Identifiers such as "0a" are alphanumeric and have no size limit; numeric ones must
            // fit.
            if (IsNumeric(part) && SafeInteger(part) is null)
            {
                return null;
            }
        }

        return (core, prerelease);
    }

    static long? Numeric(string identifier) => IsNumeric(identifier) ? SafeInteger(identifier) : null;

    /// Digits with positional notation: no sign, no leading zero so notation cannot change a value.
    static bool IsNumeric(string identifier) =>
        identifier.Length > 0 && (identifier == "0" || identifier[0] != '0') &&
        identifier.AsSpan().IndexOfAnyExceptInRange('0', '9') < 0;

    /// The value, or none when the digits carry one a JSON double cannot (and therefore would not
    /// round-trip): the precedence decision is only as good as the spelling written down.
    static long? SafeInteger(string digits) =>
        digits.Length <= 16 &&
        long.TryParse(digits, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out long number) &&
        number <= MaxSafeInteger
            ? number
            : null;

    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-((?:0|[1-9][0-9]*|[0-9]*[a-zA-Z-][0-9a-zA-Z-]*)(?:\\.(?:0|[1-9][0-9]*|[0-9]*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\\+([0-9a-zA-Z-]+(?:\\.[0-9a-zA-Z-]+)*))?\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
