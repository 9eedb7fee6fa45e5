namespace AlteTor.App.Feedback;

/// <summary>
/// What the submitter did to the picture before sending it, in the picture's
/// own pixels: the crop first, then the blacked-out boxes inside what is
/// left. Empty is the picture as it was taken. Both kinds of rectangle are
/// cut to the picture on the way in, so the rest of the code never asks
/// whether one is as it should be.
/// </summary>
public sealed record ShotEdits(PixelRect? Crop, IReadOnlyList<PixelRect> Covers)
{
    // Below this on either side nothing is done: a misclick with the crop
    // tool must not leave the report a sliver nobody can read, and a cover
    // that small is a dot nobody blacked out on purpose.
    public const int MinimumCrop = 16;
    public const int MinimumCover = 4;

    /// <summary>
    /// Compared by value in ShotEditor.Reset, so any equal empty edits count as none.
    /// </summary>
    public static ShotEdits None { get; } = new(null, []);

    // What is left: the crop when one is drawn, otherwise the whole picture.
    public PixelRect Visible(PixelSize size) => Crop ?? PixelRect.Of(size);

    /// <summary>A new crop box in the window the picture is shown in, two
    /// corners as the pointer ended; ignored when it would be smaller than
    /// anybody means.</summary>
    public ShotEdits Cropped(PixelRect inView, PixelSize size)
    {
        PixelRect crop = InImage(inView, size);
        // Too small returns this same instance, which ShotEditor.Apply relies on to skip the step.
        return crop.Width >= MinimumCrop && crop.Height >= MinimumCrop
            ? this with { Crop = crop }
            : this;
    }

    /// <summary>A new blacked-out box, in the same way.</summary>
    public ShotEdits Covered(PixelRect inView, PixelSize size)
    {
        PixelRect cover = InImage(inView, size);
        // The same: a dropped cover returns this instance unchanged.
        return cover.Width < MinimumCover || cover.Height < MinimumCover
            ? this
            : this with { Covers = [.. Covers, cover] };
    }

    // Two edits are the same when crop and covers are, in the same order.
    public bool Equals(ShotEdits? other)
        => other is not null
        && Crop == other.Crop
        && Covers.SequenceEqual(other.Covers);

    /// <summary>
    /// Record equality would compare the list by reference, hence the override. Equal sequences
    /// have equal counts, so hashing the count agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Crop, Covers.Count);

    // Where the rectangle is inside the picture: the window's corner landing
    // on the visible part's corner and the extent kept, then cut to that
    // visible part.
    private PixelRect InImage(PixelRect inView, PixelSize size)
    {
        // Offsets from the current visible part, so a new crop nests inside the old one. With a
        // crop at (100, 50), a view box (10, 10, 40, 30) lands at (110, 60, 40, 30) before being
        // cut.
        PixelRect visible = Visible(size);
        return new PixelRect(
            visible.X + inView.X,
            visible.Y + inView.Y,
            inView.Width,
            inView.Height).Intersect(visible);
    }
}
