using Godot;

using AlteTor.Api.Feedback;
using AlteTor.App;
using AlteTor.App.Feedback;

namespace AlteTor.Game.Feedback;

/// <summary>
/// Encodes a feedback capture's picture of the window: drawn over in the sent colours, 256-colour
/// palettised, and whichever encoding of it comes out smallest.
/// </summary>
/// <remarks>
/// The bulk of it is the pure <see cref="ShotPixels"/> and <see cref="ShotEncoding"/>; this is the
/// Godot-side decode, resize and encode around them, kept where no test reaches it.
/// </remarks>
public sealed class GodotShotEncoder : IShotEncoder
{
    /// <inheritdoc />
    public Task<FeedbackImageUpload> EncodeAsync(byte[] png, PixelSize size, ShotEdits edits)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(edits);

        // The decode, every resize and every encode run on the thread pool, off the caller's
        // thread.
        return Task.Run(() => Encode(png, edits));
    }

    /// <summary>Decodes, edits and encodes a capture - public so a test can run it without the thread on top.</summary>
    /// <exception cref="InvalidOperationException">The PNG is not one Godot can read.</exception>
    public static FeedbackImageUpload Encode(byte[] png, ShotEdits edits)
    {
        ArgumentNullException.ThrowIfNull(png);
        ArgumentNullException.ThrowIfNull(edits);

        using var source = new Image();
        // Any load result other than Ok ends the encode with an exception; no partial image is
        // used.
        if (source.LoadPngFromBuffer(png) != Error.Ok)
        {
            throw new InvalidOperationException("The capture is not a readable PNG.");
        }

        // one channel order in and out, whatever the platform grabbed in
        source.Convert(Image.Format.Rgba8);
        // The edits apply to raw RGBA8 bytes, sized from the converted source, not from the size
        // the caller passed.
        var edited = ShotPixels.Apply(source.GetData(), new PixelSize(source.GetWidth(), source.GetHeight()), edits);

        using var image = Image.CreateFromData(
            edited.Size.Width,
            edited.Size.Height,
            false,
            Image.Format.Rgba8,
            edited.Rgba);

        // ShotEncoding decides the steps and keeps the smallest result. This delegate only
        // produces the bytes for one step.
        return ShotEncoding.Encode(
            edited.Size,
            step =>
            {
                var size = ShotEncoding.Scaled(edited.Size, step.Scale);

                // one pass fewer for every step not taken: downscaling is the slow part
                using var current = (Image)image.Duplicate();
                // Resizing is skipped when the step keeps the edited size.
                if (size != edited.Size)
                {
                    current.Resize(size.Width, size.Height, Image.Interpolation.Lanczos);
                }

                // WebP steps are lossy at the step's quality; PNG steps take no quality.
                return step.Format == FeedbackImageFormat.Png
                    ? current.SavePngToBuffer()
                    : current.SaveWebpToBuffer(true, (float)step.Quality);
            });
    }
}
