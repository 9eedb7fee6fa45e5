using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace AlteTor.Stage.Art;

/// <summary>
/// The shared geometry catalogue of <c>data/art/visuals.json</c> (design.md §25.8).
/// Pure: the catalogue is JSON text with no engine type in it (ADR-0018); each asset
/// declares one positive triangle count per level of detail.
/// </summary>
public sealed class ArtCatalog
{
    /// <summary>The catalogue's level-of-detail chain depth (design.md §25.8): three.</summary>
    public const int LevelCount = 3;

    /// <summary>
    /// Only Parse calls this, passing assets already in ordinal name order, so Assets keeps that
    /// order.
    /// </summary>
    private ArtCatalog(ImmutableArray<ArtAsset> assets)
    {
        Assets = assets;
    }

    /// <summary>Every asset, in name order.</summary>
    public IReadOnlyList<ArtAsset> Assets { get; }

    /// <summary>The asset named <paramref name="name"/>; <c>null</c> when absent.</summary>
    public ArtAsset? Find(string name)
    {
        // Linear scan with an ordinal, case-sensitive match. If a name is repeated in the JSON,
        // the first of the sorted entries is returned.
        return Assets.FirstOrDefault(asset => string.Equals(asset.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// The node name of <paramref name="name"/>'s <paramref name="level"/>, as
    /// <c>name_lodN</c>.
    /// </summary>
    public static string LevelNode(string name, int level)
    {
        // Valid levels are 0 to LevelCount - 1, that is 0, 1 and 2. For example, ("hull", 1) gives
        // "hull_lod1".
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(level, LevelCount);
        return string.Create(CultureInfo.InvariantCulture, $"{name}_lod{level}");
    }

    /// <summary>Parses the catalogue JSON text; <see cref="FormatException"/> when malformed.</summary>
    /// <param name="json">the catalogue as text (I/O is the caller's)</param>
    public static ArtCatalog Parse(string json)
    {
        using JsonDocument document = ArtJson.Document(json, "visuals.json");
        JsonElement assets = ArtJson.Object(document.RootElement, "assets", "assets");
        ImmutableArray<ArtAsset>.Builder builder = ImmutableArray.CreateBuilder<ArtAsset>();
        // Sorting by ordinal name makes Assets independent of key order in the file. A repeated
        // key yields two assets.
        foreach (JsonProperty property in assets.EnumerateObject().OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            string name = property.Name;
            JsonElement entry = property.Value;
            // Kind strings match exactly and case-sensitively. Any other value, or a missing or
            // non-string kind, throws.
            ArtKind kind = ArtJson.String(entry, "kind", name + ".kind") switch
            {
                "module" => ArtKind.Module,
                "hull" => ArtKind.Hull,
                _ => throw ArtJson.Invalid(name + ".kind"),
            };
            // Exactly LevelCount entries are required, each a whole number that fits an int and is
            // at least 1. So 2.5, 0 and 3000000000 are all rejected.
            if (!entry.TryGetProperty("triangles", out JsonElement budget)
                || budget.ValueKind != JsonValueKind.Array
                || budget.GetArrayLength() != LevelCount
                || budget.EnumerateArray().Any(t => t.ValueKind != JsonValueKind.Number || !t.TryGetInt32(out int triangles) || triangles <= 0))
            {
                throw ArtJson.Invalid(name + ".triangles");
            }

            // GetInt32 below cannot throw because the check above proved every element fits.
            // Radius must lie in [0.001, 100000], both ends included.
            builder.Add(new ArtAsset(
                Name: name,
                File: ArtJson.String(entry, "file", name + ".file"),
                Kind: kind,
                Provisional: ArtJson.Boolean(entry, "provisional", name + ".provisional"),
                Radius: ArtJson.Number(entry, "radius", name + ".radius", 1e-3, 1e5),
                Triangles: [.. budget.EnumerateArray().Select(t => t.GetInt32())]));
        }

        return new ArtCatalog(builder.ToImmutable());
    }
}
