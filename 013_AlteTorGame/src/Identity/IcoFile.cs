using System;
using System.Collections.Generic;
using System.IO;

namespace AlteTor.Game.Identity;

/// <summary>
/// An .ico container holding PNG images: one header and one directory of entries, followed by the images.
/// </summary>
public static class IcoFile
{
    /// <summary>
    /// One <c>ICONDIRENTRY</c> per image, PNG images in the order given, one for each size.
    /// </summary>
    public static byte[] FromPngs(IReadOnlyList<int> sizes, IReadOnlyList<byte[]> pngs)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        ArgumentNullException.ThrowIfNull(pngs);

        // Sizes and PNGs pair by index, and an .ico with no images is refused.
        if (sizes.Count != pngs.Count || sizes.Count == 0)
        {
            throw new ArgumentException("One PNG per size, at least one.", nameof(pngs));
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        // ICONDIR: reserved, type 1 (icon), image count.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)sizes.Count);

        // Every image follows the header and its entries; 6 bytes of header, 16 per entry.
        int offset = 6 + (16 * sizes.Count);
        // With nine sizes the entries end at 6 + 144 = 150, so the first image starts at byte 150.
        for (int i = 0; i < sizes.Count; i++)
        {
            int size = sizes[i];
            // A side is stored in one byte, so 256 is written as 0 and anything larger cannot be
            // encoded.
            if (size is < 1 or > 256)
            {
                throw new ArgumentOutOfRangeException(nameof(sizes), size, "Icon sizes go from 1 to 256 pixels.");
            }

            // ICONDIRENTRY: width and height in one byte each, 0 meaning 256; palette size and a reserved byte, both 0.
            writer.Write((byte)(size == 256 ? 0 : size));
            writer.Write((byte)(size == 256 ? 0 : size));
            writer.Write((byte)0);
            writer.Write((byte)0);

            // Colour planes, and the bits a pixel takes.
            writer.Write((ushort)1);
            writer.Write((ushort)32);

            // The image's byte length, then where it starts.
            writer.Write(pngs[i].Length);
            // Both values are 4-byte integers, which makes the entry 1+1+1+1+2+2+4+4 = 16 bytes.
            writer.Write(offset);
            offset += pngs[i].Length;
        }

        // Images go in the same order as their entries, so each recorded offset points at its own
        // PNG.
        foreach (byte[] data in pngs)
        {
            writer.Write(data);
        }

        // Flush so every byte the writer holds is in the stream before it is copied out.
        writer.Flush();
        return stream.ToArray();
    }
}
