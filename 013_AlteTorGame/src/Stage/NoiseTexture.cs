using System;
using AlteTor.Stage;
using Godot;

namespace AlteTor.Game.Stage;

/// <summary>
/// The 64³ density volume the nebulae sample, stored as RGBA half floats: each value from the
/// shared builder is converted to a half and written as its bits.
/// </summary>
public static class NoiseTexture
{
    private const int Size = 64;

    private static ImageTexture3D? _texture;
    /// <summary>
    /// Built once, on first access, and shared by every caller afterwards.
    /// </summary>
    public static ImageTexture3D Texture => _texture ??= Build();

    private static ImageTexture3D Build()
    {
        var halves = NoiseField.Build();
        var layers = new Godot.Collections.Array<Image>();
        // One layer's worth of bytes: 64 × 64 texels × 4 channels × 2 bytes = 32768. This buffer
        // is refilled for every layer.
        var bytes = new byte[Size * Size * 4 * 2];
        for (int layer = 0; layer < Size; layer++)
        {
            for (int texel = 0; texel < Size * Size * 4; texel++)
            {
                // Layer n's values start at n × 64 × 64 × 4 in the builder's flat array.
                ushort bits = BitConverter.HalfToUInt16Bits((Half)halves[layer * Size * Size * 4 + texel]);
                // The low byte comes first, which is little-endian order for each half.
                bytes[texel * 2] = (byte)(bits & 0xff);
                bytes[texel * 2 + 1] = (byte)(bits >> 8);
            }
            layers.Add(Image.CreateFromData(Size, Size, false, Image.Format.Rgbah, bytes));
        }
        var texture = new ImageTexture3D();
        texture.Create(Image.Format.Rgbah, Size, Size, Size, false, layers);
        return texture;
    }
}
