namespace AlteTor.Universe;

/// <summary>
/// FNV-1a, 32 bits. Not a cryptographic hash; it derives seeds.
/// </summary>
public static class Fnv1a
{
    /// <summary>The 32-bit offset basis, which is also the hash of empty
    /// input.</summary>
    public const uint Offset = 0x811C9DC5;

    private const uint Prime = 0x01000193;

    /// <summary>The hash of the low byte of each UTF-16 code unit of
    /// <paramref name="text"/>.</summary>
    /// <remarks>
    /// For ASCII text this equals the hash of its UTF-8 encoding; any other
    /// character folds in only the low byte of its code unit.
    /// </remarks>
    public static uint Hash32(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        uint hash = Offset;
        foreach (char c in text)
            unchecked { hash = (hash ^ (byte)c) * Prime; }
        return hash;
    }

    /// <summary>Continues FNV-1a over more bytes, starting from
    /// <paramref name="hash"/>.</summary>
    public static uint Hash32(ReadOnlySpan<byte> bytes, uint hash = Offset)
    {
        // Passing an earlier result chains: Hash32(b, Hash32(a)) equals the hash of a followed by
        // b.
        foreach (byte b in bytes)
            unchecked { hash = (hash ^ b) * Prime; }
        return hash;
    }
}
