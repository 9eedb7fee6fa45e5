namespace AlteTor.Core;

/// <summary>
/// The outcome of reading a versioned file.
///
/// <c>Text</c> is null when no version read and validated; <c>Version</c> is the
/// version that produced it, or zero. <c>Recovered</c> is set when any attempted
/// version had to be recovered.
/// </summary>
public readonly record struct VersionedRead(string? Text, int Version, bool Recovered);

/// <summary>
/// Versioned persistence: every version lands in its own file suffixed with the
/// version. The reader goes newest to oldest and takes the first version that
/// both reads and validates as a whole.
///
/// <c>Load</c> returns which file produced the result, not just its contents.
/// </summary>
public sealed class VersionedFile
{
    private readonly string _folder;
    private readonly string _name;
    private readonly TimeProvider _time;

    public VersionedFile(string folder, string name, int version, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Versions start at one, which is where Load stops counting down.
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        ArgumentNullException.ThrowIfNull(time);

        _folder = folder;
        _name = name;
        _time = time;
        Version = version;
    }

    /// <summary>The version the next save writes.</summary>
    public int Version { get; }

    /// <summary>
    /// Invariant culture keeps the number's format independent of the user's settings. For example,
    /// "save" and 3 give "save.v3.json".
    /// </summary>
    public static string FileName(string name, int version) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{name}.v{version}.json");

    /// <summary>
    /// Reads the newest version that both reads and validates; older versions
    /// survive a failure of a newer write.
    /// </summary>
    public VersionedRead Load(Func<int, string, bool> isValid)
    {
        ArgumentNullException.ThrowIfNull(isValid);

        bool recovered = false;

        // Down to one: version zero does not exist.
        for (int version = Version; version >= 1; version--)
        {
            // The validator is told which version the text came from, so it can accept older
            // formats.
            DurableRead read = File(version).Load(text => isValid(version, text));
            // Accumulates across every version tried, including the ones that then failed.
            recovered |= read.Recovered;
            if (read.Text is not null)
            {
                return new VersionedRead(read.Text, version, recovered);
            }
        }

        // Nothing read and validated: null text and version zero.
        return new VersionedRead(null, 0, recovered);
    }

    /// <summary>
    /// Only the current version's file is written; older files stay as they are, which is what Load
    /// falls back on.
    /// </summary>
    public void Save(string text) => File(Version).Save(text);

    private DurableFile File(int version) =>
        new(Path.Combine(_folder, FileName(_name, version)), _time);
}
