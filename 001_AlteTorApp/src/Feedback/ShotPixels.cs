using AlteTor.App.Theming;

namespace AlteTor.App.Feedback;

/// <summary>
/// What the editor's picture becomes when it is sent. The covered parts are
/// painted opaque black.
/// </summary>
public static class ShotPixels
{
    public static Rgba Cover { get; } = new(0, 0, 0, 1);

    /// <summary>The picture as it is sent: cut to the crop, the covers painted
    /// over, as rows of 32-bit colours again.</summary>
    public static ShotImage Apply(byte[] rgba, PixelSize size, ShotEdits edits)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        ArgumentNullException.ThrowIfNull(edits);
        // Multiplied as long so a large picture cannot overflow: 30000 × 30000 × 4 is 3.6 billion,
        // past int.MaxValue.
        if (rgba.Length != (long)size.Width * size.Height * 4)
        {
            throw new ArgumentException("The pixels do not match the size.", nameof(rgba));
        }

        PixelRect picture = PixelRect.Of(size);
        // Cutting to the picture keeps every row slice below in bounds. No overlap gives an empty
        // result and a 0 × 0 size.
        PixelRect keep = edits.Visible(size).Intersect(picture);
        byte[] result = new byte[keep.Width * keep.Height * 4];

        // The kept part out of a bigger picture is not a block of one piece:
        // every kept row is its own run of pixels somewhere in the source.
        Span<byte> source = rgba;
        for (int row = 0; row < keep.Height; row++)
        {
            // For a 100-pixel-wide picture kept from (10, 5), row 0 starts at byte (5 × 100 + 10)
            // × 4 = 2040.
            source
                .Slice(((keep.Y + row) * size.Width + keep.X) * 4, keep.Width * 4)
                .CopyTo(result.AsSpan(row * keep.Width * 4));
        }

        foreach (PixelRect cover in edits.Covers)
        {
            // Parts of a cover outside the crop are not sent. A cover entirely outside gives an
            // empty rectangle and paints nothing.
            PixelRect hidden = cover.Intersect(keep);
            for (int y = hidden.Y; y < hidden.Bottom; y++)
            {
                for (int x = hidden.X; x < hidden.Right; x++)
                {
                    int index = ((y - keep.Y) * keep.Width + (x - keep.X)) * 4;
                    result[index] = Byte(Cover.R);
                    result[index + 1] = Byte(Cover.G);
                    result[index + 2] = Byte(Cover.B);
                    result[index + 3] = Byte(Cover.A);
                }
            }
        }

        return new ShotImage(result, new PixelSize(keep.Width, keep.Height));
    }

    /// <summary>
    /// Channels run 0 to 1: 1 becomes 255 and 0.5 rounds to 128.
    /// </summary>
    private static byte Byte(double channel) => (byte)Math.Round(channel * 255);
}
