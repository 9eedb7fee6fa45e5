using System.Buffers.Binary;
using System.Text;

namespace AlteTor.UpdateKit;

/// <summary>
/// One file in a zip, as its central directory records it. The offsets are those of the local record's first byte and of the byte where the
/// entry's space ends.
/// </summary>
/// <param name="Name">The entry's name, with any folders as the zip stores them.</param>
/// <param name="HeaderOffset">The archive offset of the first byte of the entry's local record.</param>
/// <param name="EndOffset">One past the last byte the entry may take, which is where the next entry or the directory begins.</param>
/// <param name="CompressedSize">The bytes the entry takes in the archive.</param>
/// <param name="Size">The bytes the entry holds once inflated.</param>
/// <param name="Method">How the entry's bytes are stored, <see cref="ZipEntry.Stored" /> or <see cref="ZipEntry.Deflated" />.</param>
public sealed record ZipEntry(string Name, long HeaderOffset, long EndOffset, long CompressedSize, long Size, int Method)
{
    /// <summary>Stored as taken.</summary>
    public const int Stored = 0;

    /// <summary>Raw Deflate.</summary>
    public const int Deflated = 8;

    /// <summary>Whether the entry is a folder, which a zip marks with a trailing slash on its name.</summary>
    public bool IsFolder
    {
        get => Name.EndsWith('/');
    }

    /// <summary>The bytes of the archive the entry and its local record take together.</summary>
    public long Length
    {
        get => EndOffset - HeaderOffset;
    }
}

/// <summary>
/// The tail of a zip archive: its end record and its central directory. Parsed on its own, without the rest of the archive in memory.
/// </summary>
/// <remarks>
/// <para>
/// Only a single-disk archive that is not ZIP64 is read, with an end record whose comment runs to the archive's last byte and a directory no larger
/// than <see cref="MaxDirectoryBytes" />.
/// </para>
/// <para>
/// Entries must not be encrypted, names must be UTF-8 or plain ASCII, no name may be listed twice, and no entry may overlap another.
/// </para>
/// </remarks>
public static class ZipDirectory
{
    /// <summary>The size of the tail to read in one request.</summary>
    public const int TailBytes = 3 * 65536;

    /// <summary>The largest directory that will be read whole.</summary>
    public const int MaxDirectoryBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Fixed sizes of the end record, the ZIP64 locator, a central directory record and a local
    /// header, before their variable-length fields.
    /// </summary>
    private const int EndRecordSize = 22;
    private const int LocatorSize = 20;
    private const int RecordSize = 46;
    private const int LocalHeaderSize = 30;
    private const uint EndSignature = 0x06054b50;
    private const uint LocatorSignature = 0x07064b50;
    private const uint RecordSignature = 0x02014b50;
    private const ushort Encrypted = 0x0001;
    private const ushort Utf8Names = 0x0800;

    /// <summary>
    /// Parses the tail of an archive for the end record that names its directory.
    /// </summary>
    /// <param name="tail">The last bytes of the archive, no fewer than the end record's own size.</param>
    /// <param name="archiveSize">The archive's whole length, which the directory is checked against.</param>
    /// <returns>What the search through the tail found.</returns>
    /// <exception cref="ZipUnsupportedException">The tail holds no end record, or what it names is more than this updater reads.</exception>
    public static ZipEndRecord ReadEnd(ReadOnlySpan<byte> tail, long archiveSize)
    {
        if (tail.Length < EndRecordSize || archiveSize < tail.Length)
        {
            throw Unsupported("is too short to be a zip");
        }

        // A record can start no further back than its own 22 bytes plus the longest comment. With
        // a full tail of 196608 bytes the search stops at index 131051; a shorter tail is searched
        // back to its start.
        var ceiling = Math.Max(0, tail.Length - EndRecordSize - ushort.MaxValue);

        // A comment of any length up to 65535 bytes can follow the record, so the search runs back from the end. Only a record whose comment
        // ends exactly at the archive's last byte is taken.
        for (var at = tail.Length - EndRecordSize; at >= ceiling; at--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail[at..]) != EndSignature
                || at + EndRecordSize + BinaryPrimitives.ReadUInt16LittleEndian(tail[(at + 20)..]) != tail.Length)
            {
                continue;
            }

            // A ZIP64 locator sits in the twenty bytes that precede the end record.
            if (at >= LocatorSize && BinaryPrimitives.ReadUInt32LittleEndian(tail[(at - LocatorSize)..]) == LocatorSignature)
            {
                throw Unsupported("is a ZIP64 archive");
            }

            // Turns the record's index in the tail into an archive offset. For a 1000000-byte
            // archive whose 196608-byte tail has the record at 196586, the record starts at
            // 999978.
            return ParseEnd(tail.Slice(at, EndRecordSize), archiveSize - (tail.Length - at));
        }

        throw Unsupported("has no end record");
    }

    private static ZipEndRecord ParseEnd(ReadOnlySpan<byte> record, long endOffset)
    {
        var disk = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        var directoryDisk = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        var onDisk = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
        var size = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);

        // Every entry must be on this one disk, so the count on this disk and the total count must
        // agree.
        if (disk != 0 || directoryDisk != 0 || onDisk != count)
        {
            throw Unsupported("spans several disks");
        }

        // All-ones values are the markers that send a reader to a ZIP64 record for the real
        // figure.
        if (count == ushort.MaxValue || size == uint.MaxValue || offset == uint.MaxValue)
        {
            throw Unsupported("is a ZIP64 archive");
        }

        if (size > MaxDirectoryBytes)
        {
            throw Unsupported($"has a directory of {size} bytes, over the {MaxDirectoryBytes} limit");
        }

        // Widened so that a large offset plus size cannot wrap around and pass the check.
        if ((ulong)offset + size > (ulong)endOffset)
        {
            throw Unsupported("has a directory that does not end before its end record");
        }

        return new ZipEndRecord(offset, size, count);
    }

    /// <summary>Parses a central directory into its file entries, in the order it lists them in.</summary>
    /// <param name="directory">The directory's bytes, the length the end record named.</param>
    /// <param name="end">The end record the directory was read under, checked against the directory's own count.</param>
    /// <returns>The file entries, in the directory's order.</returns>
    /// <exception cref="ZipUnsupportedException">A record is damaged, encrypted, ZIP64, or reaches outside the directory.</exception>
    public static IReadOnlyList<ZipEntry> ReadEntries(ReadOnlySpan<byte> directory, ZipEndRecord end)
    {
        if (directory.Length != end.DirectorySize)
        {
            throw Unsupported($"has a directory of {directory.Length} bytes, not the end record's {end.DirectorySize}");
        }

        // The name length is kept so WithEnds can check the room each entry needs.
        var records = new List<(string Name, long HeaderOffset, long CompressedSize, long Size, int Method, int NameLength)>(end.Count);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var at = 0;
        for (var i = 0; i < end.Count; i++)
        {
            // Checked before the fixed 46-byte part is read, so a short or damaged directory fails
            // here rather than reading past its end.
            if (directory.Length - at < RecordSize || BinaryPrimitives.ReadUInt32LittleEndian(directory[at..]) != RecordSignature)
            {
                throw Unsupported("has a damaged central directory");
            }

            var bits = BinaryPrimitives.ReadUInt16LittleEndian(directory[(at + 8)..]);
            var method = BinaryPrimitives.ReadUInt16LittleEndian(directory[(at + 10)..]);
            var compressed = BinaryPrimitives.ReadUInt32LittleEndian(directory[(at + 20)..]);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(directory[(at + 24)..]);
            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(directory[(at + 28)..]);
            var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(directory[(at + 30)..]);
            var commentLength = BinaryPrimitives.ReadUInt16LittleEndian(directory[(at + 32)..]);
            var header = BinaryPrimitives.ReadUInt32LittleEndian(directory[(at + 42)..]);

            // Cannot overflow, since the directory is at most 16 MiB and each of the three lengths
            // at most 65535.
            var next = at + RecordSize + nameLength + extraLength + commentLength;
            if (next > directory.Length)
            {
                throw Unsupported("has a directory record that runs past the directory");
            }

            if ((bits & Encrypted) != 0)
            {
                throw Unsupported("holds an encrypted entry");
            }

            if (compressed == uint.MaxValue || size == uint.MaxValue || header == uint.MaxValue)
            {
                throw Unsupported("is a ZIP64 archive");
            }

            var name = Name(directory.Slice(at + RecordSize, nameLength), bits);

            // Ordinal, so names that differ only in case are both accepted.
            if (!names.Add(name))
            {
                throw Unsupported($"lists '{name}' twice");
            }

            records.Add((name, header, compressed, size, method, nameLength));
            at = next;
        }

        // The count and the byte length must agree exactly; leftover bytes are refused, not
        // ignored.
        if (at != directory.Length)
        {
            throw Unsupported("has bytes after its last directory record");
        }

        return WithEnds(records, end.DirectoryOffset);
    }

    private static List<ZipEntry> WithEnds(List<(string Name, long HeaderOffset, long CompressedSize, long Size, int Method, int NameLength)> records, long directoryOffset)
    {
        // Taken by offset, each entry ends where the next one begins and the last ends at the directory. An entry's local header, name and bytes
        // must fit before that end.
        var order = new int[records.Count];
        for (var i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }

        // Indices are sorted so the result can keep the directory's order. Two entries at the same
        // offset end up next to each other, and the first is rejected by the overlap check below.
        Array.Sort(order, (a, b) => records[a].HeaderOffset.CompareTo(records[b].HeaderOffset));

        var ends = new long[records.Count];
        for (var i = 0; i < order.Length; i++)
        {
            var (name, header, compressed, _, _, nameLength) = records[order[i]];
            var end = i + 1 < order.Length ? records[order[i + 1]].HeaderOffset : directoryOffset;

            // After sorting, end is never below header, so this catches a shared offset, or a last
            // entry that starts at or past the directory.
            if (end <= header)
            {
                throw Unsupported($"has entries that overlap, at '{name}'");
            }

            // For an entry at 100 with a 12-byte name and 500 compressed bytes, the next entry
            // must start at 642 or later.
            if (header + LocalHeaderSize + nameLength + compressed > end)
            {
                throw Unsupported($"has '{name}' running into the next entry");
            }

            // Stored by directory index, so the entries built below come out in directory order.
            ends[order[i]] = end;
        }

        var result = new List<ZipEntry>(records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i];
            result.Add(new ZipEntry(record.Name, record.HeaderOffset, ends[i], record.CompressedSize, record.Size, record.Method));
        }

        return result;
    }

    private static string Name(ReadOnlySpan<byte> bytes, ushort flags)
    {
        // Without the UTF-8 flag the name is only accepted while every byte of it is ASCII, which reads the same in either encoding.
        if ((flags & Utf8Names) == 0)
        {
            foreach (var b in bytes)
            {
                if (b >= 0x80)
                {
                    throw Unsupported("has a name that is not UTF-8");
                }
            }
        }

        try
        {
            // The decoder is strict, so invalid bytes are rejected rather than replaced.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException inner)
        {
            throw new ZipUnsupportedException("The archive has a name that is not UTF-8.", inner);
        }
    }

    private static ZipUnsupportedException Unsupported(string what) => new($"The archive {what}.");
}
