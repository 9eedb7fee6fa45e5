using AlteTor.Stage.Placeholder;

namespace AlteTor.Stage.Art;

/// <summary>One named material of the catalogue's colour vocabulary (design.md §25.8).</summary>
/// <param name="Name">the palette key</param>
/// <param name="Color">the sRGB base colour</param>
/// <param name="Metallic">the metalness, inside <c>[0, 1]</c></param>
/// <param name="Roughness">the roughness, inside <c>[0, 1]</c></param>
/// <param name="Paint">the recolour role — 1 primaryPaint, 2 secondaryPaint; none rides through</param>
/// <param name="Emissive">whether the material glows</param>
/// <param name="Glow">the emissive colour, when one is given</param>
/// <param name="Group">the material's shader group, when it has one</param>
public sealed record ArtMaterial(
    string Name, Rgb Color, double Metallic, double Roughness, int? Paint, bool Emissive, Rgb? Glow, string? Group);

/// <summary>
/// The shared material palette of <c>data/art/palette.json</c> (design.md §25.8). The
/// palette is asset data, the shader is code: this is the parsed half, pure like the
/// catalogue.
/// </summary>
public sealed class ArtPalette
{
    /// <summary>
    /// The sorted dictionary's ordinal comparer gives Materials its key order.
    /// </summary>
    private ArtPalette(System.Collections.Immutable.ImmutableSortedDictionary<string, ArtMaterial> materials)
    {
        Materials = materials;
    }

    /// <summary>The materials by palette key, in key order.</summary>
    public IReadOnlyDictionary<string, ArtMaterial> Materials { get; }

    /// <summary>Parses the palette JSON text; <see cref="FormatException"/> when malformed.</summary>
    /// <param name="json">the palette as text (I/O is the caller's)</param>
    public static ArtPalette Parse(string json)
    {
        using System.Text.Json.JsonDocument document = ArtJson.Document(json, "palette.json");
        System.Text.Json.JsonElement materials = ArtJson.Object(document.RootElement, "materials", "materials");
        // With the ordinal comparer, keys differing only in case are distinct, and order follows
        // char codes.
        System.Collections.Immutable.ImmutableSortedDictionary<string, ArtMaterial>.Builder builder
            = System.Collections.Immutable.ImmutableSortedDictionary.CreateBuilder<string, ArtMaterial>(System.StringComparer.Ordinal);
        foreach (System.Text.Json.JsonProperty property in materials.EnumerateObject())
        {
            string name = property.Name;
            System.Text.Json.JsonElement entry = property.Value;
            // Paint is optional. Absent leaves it null; present must be the integer 1 or 2.
            int? paint = null;
            if (entry.TryGetProperty("paint", out System.Text.Json.JsonElement paintElement))
            {
                // Values 1.5, 0, 3 and any string all throw rather than being dropped.
                if (paintElement.ValueKind != System.Text.Json.JsonValueKind.Number
                    || !paintElement.TryGetInt32(out int role)
                    || role is not (1 or 2))
                {
                    throw ArtJson.Invalid(name + ".paint");
                }

                paint = role;
            }

            // Presence is tested first so an absent glow stays null, while a present one must be a
            // string in #RRGGBB form.
            Rgb? glow = entry.TryGetProperty("glow", out _)
                ? ArtJson.Color(ArtJson.String(entry, "glow", name + ".glow"), name + ".glow")
                : null;
            // Same rule for group: absent is null, and present must be a string, with any text
            // accepted.
            string? group = entry.TryGetProperty("group", out _)
                ? ArtJson.String(entry, "group", name + ".group")
                : null;
            // The indexer assignment means a key repeated in the file replaces the earlier one, so
            // the last wins. Colour is required, metallic and roughness lie in [0, 1] inclusive,
            // and emissive defaults to false.
            builder[name] = new ArtMaterial(
                Name: name,
                Color: ArtJson.Color(ArtJson.String(entry, "color", name + ".color"), name + ".color"),
                Metallic: ArtJson.Number(entry, "metallic", name + ".metallic", 0, 1),
                Roughness: ArtJson.Number(entry, "roughness", name + ".roughness", 0, 1),
                Paint: paint,
                Emissive: ArtJson.Boolean(entry, "emissive", name + ".emissive", fallback: false),
                Glow: glow,
                Group: group);
        }

        return new ArtPalette(builder.ToImmutable());
    }
}
