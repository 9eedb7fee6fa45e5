using System.Collections.Generic;
using System.Linq;

namespace AlteTor.App.GameData;

/// <summary>One file per version (<c>&lt;hash&gt;.json</c>), written whole and read whole. The
/// bytes are already validated <i>and</i> of the schema this client reads — both are established
/// before, never re-checked here. Writing is atomic because the version is named by its <i>hash</i>:
/// a truncated file under that name would keep being served as the catalogue of that version.</summary>
public sealed class GameDataFileCache(string folder) : IGameDataCache
{
    const string Extension = ".json";

    /// <summary>
    /// Exactly 64 lowercase hex digits; null, uppercase or separators fail, so a hash can never
    /// name a path outside the folder.
    /// </summary>
    public static bool IsHash(string hash) =>
        hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitLower);

    public string? Load(string hash)
    {
        var path = PathOf(hash);
        // An invalid hash reads as a miss, while Save throws on one.
        return path is not null && File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void Save(string hash, string catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var path = PathOf(hash) ?? throw new ArgumentException("Not a data version.", nameof(hash));
        Directory.CreateDirectory(folder);

        // Write-then-move keeps a reader from ever seeing a file of the wrong version under a name.
        var partial = path + ".partial";
        File.WriteAllText(partial, catalog);
        File.Move(partial, path, overwrite: true);
    }

    /// <summary>
    /// Deletes every file not named after a kept hash, leftover .partial files included; an empty
    /// collection clears the folder.
    /// </summary>
    public void Keep(IReadOnlyCollection<string> hashes)
    {
        ArgumentNullException.ThrowIfNull(hashes);
        if (!Directory.Exists(folder))
            return;

        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(Extension, StringComparison.Ordinal)
                    && hashes.Contains(name[..^Extension.Length], StringComparer.Ordinal))
                continue;

            File.Delete(file);
        }
    }

    string? PathOf(string hash) => IsHash(hash) ? Path.Combine(folder, hash + Extension) : null;
}
