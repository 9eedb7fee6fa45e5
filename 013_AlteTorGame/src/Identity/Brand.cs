using System;
using System.Collections.Generic;
using Godot;

namespace AlteTor.Game.Identity;

/// <summary>
/// The brand mark: a <see cref="DpiTexture"/> to draw, legible at any size; or an <see cref="Image"/> rasterised at
/// the size the platform asks for.
/// </summary>
public static class Brand
{
    // The artwork.
    public const string IconSvg = "res://assets/brand/altetor-app-icon.svg";
    public const string MarkSvg = "res://assets/brand/altetor-mark-dark.svg";
    public const string Ico = "res://assets/brand/altetor.ico";

    // The exported splash image and its size.
    public const string SplashPng = "res://assets/brand/altetor-splash.png";
    public const int SplashSize = 160;

    /// <summary>The sizes the icon is exported at, and those the .ico carries.</summary>
    public static IReadOnlyList<int> IconSizes { get; } = [16, 20, 24, 32, 40, 48, 64, 128, 256];

    /// <summary>
    /// MakeIcons writes one of these for every entry in IconSizes.
    /// </summary>
    public static string IconPng(int size) => $"res://assets/brand/altetor-icon-{size}.png";

    /// <summary>The drawn mark at an arbitrary logical size.</summary>
    public static DpiTexture Scalable(string svgPath, int logicalSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(logicalSize);

        string text = Godot.FileAccess.GetFileAsString(svgPath);
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidOperationException($"{svgPath} is missing or empty ({Godot.FileAccess.GetOpenError()}).");
        }

        using var raw = new Image();
        // extent is 0 when the SVG fails to load or has no size, and dividing by it below would
        // not give a usable scale.
        int extent = raw.LoadSvgFromString(text) == Error.Ok ? Math.Max(raw.GetWidth(), raw.GetHeight()) : 0;
        if (extent <= 0)
        {
            throw new InvalidOperationException($"{svgPath} could not be drawn.");
        }

        // The largest side maps to logicalSize. A 512-wide SVG at 32 gives a scale of 0.0625.
        return DpiTexture.CreateFromString(text, (float)logicalSize / extent);
    }

    /// <summary>The mark rasterised to a transparent square, at <paramref name="pixels"/> per side and scale 1.</summary>
    public static Image Raster(string svgPath, int pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pixels);

        string text = Godot.FileAccess.GetFileAsString(svgPath);
        if (string.IsNullOrEmpty(text))
        {
            throw new InvalidOperationException($"{svgPath} is missing or empty ({Godot.FileAccess.GetOpenError()}).");
        }

        using var raw = new Image();
        // This load at scale 1 only measures the artwork. The scaled load below is the one whose
        // error is reported.
        raw.LoadSvgFromString(text);
        // A 512-pixel SVG asked for at 48 pixels gives 0.09375.
        float scale = (float)pixels / Mathf.Max(raw.GetWidth(), raw.GetHeight());

        var image = new Image();
        Error status = image.LoadSvgFromString(text, scale);
        if (status != Error.Ok)
        {
            throw new InvalidOperationException($"{svgPath} could not be rasterized: {status}.");
        }

        // The mark is square; whatever rounding left must not change the canvas's shape.
        int width = (int)Math.Round(raw.GetWidth() * scale);
        int height = (int)Math.Round(raw.GetHeight() * scale);
        // The rasteriser can land a pixel off the rounded size. For 512 × 0.09375 the canvas must
        // come out at exactly 48.
        if (image.GetWidth() != width || image.GetHeight() != height)
        {
            image.Resize(width, height, Image.Interpolation.Lanczos);
        }

        // Callers get 8-bit RGBA with alpha, both for SavePng and for the per-pixel comparison in
        // AppIcon.
        image.Convert(Image.Format.Rgba8);
        return image;
    }
}
