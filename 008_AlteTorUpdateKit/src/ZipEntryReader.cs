using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace AlteTor.UpdateKit;

/// <summary>
/// Opens one entry out of a downloaded package zip.
/// </summary>
/// <remarks>
/// The entry's local header is checked against what the directory recorded, and the stream returned never reads past the compressed size the
/// directory gave.
/// </remarks>
public static class ZipEntryReader
{
    private const int LocalHeaderSize = 30;
    private const uint LocalSignature = 0x04034b50;
    private const ushort Encrypted = 0x0001;

    /// <summary>Opens a stream over an entry's bytes, decompressing them the way the entry is stored.</summary>
    /// <param name="source">The fetched bytes that hold the entry.</param>
    /// <param name="offset">Where the entry's local header begins in the source.</param>
    /// <param name="entry">The entry to open.</param>
    /// <returns>A stream over the entry's bytes, over no more of the source than the entry takes.</returns>
    /// <exception cref="PackageRejectedException">The entry does not read back as the directory recorded it.</exception>
    public static Stream Open(Stream source, long offset, ZipEntry entry)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        // Only the 30 fixed bytes; the name is read separately once its length is known.
        Span<byte> header = stackalloc byte[LocalHeaderSize];
        try
        {
            // Setting the position requires a seekable source.
            source.Position = offset;
            source.ReadExactly(header);
        }
        catch (EndOfStreamException inner)
        {
            throw Damaged(entry, "has no local header", inner);
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != LocalSignature)
        {
            throw Damaged(entry, "does not start with a local header");
        }

        // The local header is compared to what the directory said; the lengths used to read the bytes are the directory's.
        if ((BinaryPrimitives.ReadUInt16LittleEndian(header[6..]) & Encrypted) != 0)
        {
            throw Damaged(entry, "is encrypted");
        }

        var method = BinaryPrimitives.ReadUInt16LittleEndian(header[8..]);
        if (method != entry.Method)
        {
            throw Damaged(entry, $"is stored with method {method}, not the directory's {entry.Method}");
        }

        // The data offset uses the local header's own name and extra lengths, which can differ
        // from the directory's.
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[26..]);
        var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(header[28..]);

        // The name is compared as well, so the header is known to belong to this entry and not to another.
        var name = new byte[nameLength];
        try
        {
            source.ReadExactly(name);
        }
        catch (EndOfStreamException inner)
        {
            throw Damaged(entry, "ends inside its local header", inner);
        }

        // Compared as bytes: the directory's name was decoded as strict UTF-8, so encoding it
        // again gives the bytes that were stored.
        if (!Encoding.UTF8.GetBytes(entry.Name).AsSpan().SequenceEqual(name))
        {
            throw Damaged(entry, "has another file's local header");
        }

        // For a header at 1000 with a 10-byte name and 20 bytes of extra field, the data starts at
        // 1060.
        var dataOffset = offset + LocalHeaderSize + nameLength + extraLength;
        // Checked up front so a truncated source is rejected here rather than as a short read
        // inside the decompressor.
        if (source.Length < dataOffset + entry.CompressedSize)
        {
            throw Damaged(entry, $"is {source.Length - offset} bytes long, short of the {dataOffset + entry.CompressedSize - offset} it needs");
        }

        source.Position = dataOffset;
        var stored = new SliceStream(source, entry.CompressedSize);

        return method switch
        {
            ZipEntry.Stored => stored,

            // Raw Deflate, with neither a zlib header nor a checksum, which is what a zip holds.
            ZipEntry.Deflated => new DeflateStream(stored, CompressionMode.Decompress),

            _ => throw Damaged(entry, $"uses compression method {method}")
        };
    }

    private static PackageRejectedException Damaged(ZipEntry entry, string what, Exception? inner = null) =>
        new(PackageProblem.Archive, $"The fetched entry '{entry.Name}' {what}.", inner);

    /// <summary>
    /// A forward-only window on the next bytes of the inner stream, from its current position.
    /// Dispose is not overridden, so disposing it leaves the source open.
    /// </summary>
    private sealed class SliceStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _length;
        private long _remaining;

        public SliceStream(Stream inner, long length)
        {
            _inner = inner;
            _length = length;
            _remaining = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position
        {
            get => _length - _remaining;
            set => throw new NotSupportedException();
        }

        public override int Read(Span<byte> buffer)
        {
            // After the entry's last byte the stream reports its end even though the source holds
            // more.
            if (_remaining <= 0)
            {
                return 0;
            }

            // The count is capped at the buffer's length, so the cast stays in range.
            var read = _inner.Read(buffer[..(int)Math.Min(buffer.Length, _remaining)]);
            _remaining -= read;

            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
