namespace AlteTor.UpdateKit;

/// <summary>Where the installer keeps what it downloads and installs.</summary>
public sealed class InstallLayout
{
    /// <summary>Creates the layout of one data directory.</summary>
    /// <param name="root">The data directory of the running product.</param>
    public InstallLayout(string root)
    {
        // Every path here is built under this root, so it must be non-blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    /// <summary>The root folder of the running product.</summary>
    public string Root { get; }

    /// <summary>The pointer naming the current and previous versions.</summary>
    public string CurrentPointer => Path.Combine(Root, "current.json");

    /// <summary>
    /// The copy of the pointer kept beside it.
    /// </summary>
    public string CurrentPointerBackup => Path.Combine(Root, "current.json.bak");

    /// <summary>The per-installation-key launch records.</summary>
    public string LaunchRecords => Path.Combine(Root, "launches.json");

    /// <summary>The bootstrap's own settings, including the release channel the whole product follows.</summary>
    public string BootstrapSettings => Path.Combine(Root, "bootstrap.json");

    /// <summary>The lock serializing installs.</summary>
    public string InstallLock => Path.Combine(Root, "install.lock");

    /// <summary>The folder holding the installed versions.</summary>
    public string Versions => Path.Combine(Root, "versions");

    /// <summary>The folder holding in-progress downloads.</summary>
    public string Downloads => Path.Combine(Root, "downloads");

    /// <summary>One installed version's folder.</summary>
    public string VersionFolder(string version) => Path.Combine(Versions, CheckVersion(version));

    /// <summary>An installed version's completion marker; nothing missing it counts as installed.</summary>
    public string CompleteMarker(string version) => Path.Combine(VersionFolder(version), CompleteMarkerName);

    /// <inheritdoc cref="ManifestName"/>
    public string Manifest(string version) => Path.Combine(VersionFolder(version), ManifestName);

    /// <inheritdoc cref="ManifestSignatureName"/>
    public string ManifestSignature(string version) => Path.Combine(VersionFolder(version), ManifestSignatureName);

    /// <inheritdoc cref="ReleaseName"/>
    public string Release(string version) => Path.Combine(VersionFolder(version), ReleaseName);

    /// <summary>An in-progress full-archive download of one version and one archive hash.</summary>
    public string PartialDownload(string version, string archiveSha256)
        => Path.Combine(Downloads, DownloadStem(version, archiveSha256) + PartialSuffix);

    /// <summary>An in-progress delta-archive download of one version and delta-archive hash.</summary>
    public string DeltaDownload(string version, string archiveSha256)
        => Path.Combine(Downloads, DownloadStem(version, archiveSha256) + DeltaSuffix);

    /// <summary>
    /// The mark recording that a version's deltas must not be used again.
    /// </summary>
    /// <remarks>
    /// Kept in the downloads folder, keyed by the version and the archive it failed on.
    /// </remarks>
    public string FullOnlyMarker(string version, string archiveSha256)
        => Path.Combine(Downloads, DownloadStem(version, archiveSha256) + FullOnlySuffix);

    /// <summary>
    /// Example: version "1.2.0" with a hash starting "ABCDEF01" gives "1.2.0-abcdef01", and the
    /// partial download is "1.2.0-abcdef01.partial". Only eight digits are kept, so two archives of
    /// one version that share them share a file name.
    /// </summary>
    private static string DownloadStem(string version, string archiveSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archiveSha256);
        // The length is tested first because taking an eight-character span of a shorter string
        // would throw.
        if (archiveSha256.Length < HashLength || !IsHex(archiveSha256.AsSpan(0, HashLength)))
        {
            throw new ArgumentException("The archive hash must start with 8 hex digits.", nameof(archiveSha256));
        }
        // Lowercasing makes the same hash in any letter case name the same file.
        return CheckVersion(version) + "-" + archiveSha256[..HashLength].ToLowerInvariant();
    }

    /// <summary>Completion marker name.</summary>
    public const string CompleteMarkerName = ".complete";

    /// <summary>Manifest name.</summary>
    public const string ManifestName = ".manifest.json";

    /// <summary>Manifest signature name.</summary>
    public const string ManifestSignatureName = ".manifest.json.minisig";

    /// <summary>Origin record name.</summary>
    public const string ReleaseName = ".release.json";

    /// <summary>Partial download file suffix.</summary>
    public const string PartialSuffix = ".partial";

    /// <summary>Delta download file suffix.</summary>
    public const string DeltaSuffix = ".delta";

    /// <summary>The suffix of the mark that retires a version's deltas.</summary>
    public const string FullOnlySuffix = ".full-only";

    /// <summary>
    /// Accepts a version if it is nothing but what can be in a file name and a URL path.
    /// </summary>
    /// <remarks>
    /// <c>..</c> and backslashes are refused outright: every caller uses the version for a path.
    /// </remarks>
    public static string CheckVersion(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        // A leading ASCII digit rules out a version that starts with '.', '-' or '+', and ".." is
        // refused anywhere.
        bool unsafe_ = !char.IsAsciiDigit(version[0]) || version.Contains("..", StringComparison.Ordinal);
        foreach (char character in version)
        {
            // Only ASCII letters, digits, '.', '-' and '+' pass, so no separator can take a path
            // out of the versions folder. "1.2.0-beta+3" passes; "v1.2" and "1..2" fail.
            unsafe_ |= !char.IsAsciiLetterOrDigit(character) && character is not ('.' or '-' or '+');
        }
        if (unsafe_)
        {
            throw new ArgumentException($"'{version}' is not a version.", nameof(version));
        }
        // The version is returned unchanged so it can be checked inline while building a path.
        return version;
    }

    /// <summary>The hex digits of the fragment given to every download name.</summary>
    internal const int HashLength = 8;

    /// <summary>
    /// An empty span counts as hex; the caller always passes exactly eight characters.
    /// </summary>
    private static bool IsHex(ReadOnlySpan<char> text)
    {
        foreach (char character in text)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }
        return true;
    }
}
